/*
 * A plain holder for a chunk id, a layer index, a chunk size and a chunk count.
 */
namespace galsaRen.Models
{
    internal class TcpHeader
    {
        public uint ChunkId { get; set; }
        public int LayerIndex { get; set; }
        public uint ChunkSize { get; set; }
        public uint ChunkCount { get; set; }
    }
}
