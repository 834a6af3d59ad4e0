/*
 * Converts ItemData trees to and from JSON, using a numeric Type property to tell the kinds apart,
 * so MenuItem and MarkerItem objects come back as the same subclasses. Write emits Type, an
 * optional Menu or Flag payload, Content, IsEnabled and Header, in that order. Read expects
 * exactly that order and steps the reader token by token instead of looking properties up by name.
 * Child items go through JsonSerializer recursively. MarkerItem children are left out of Content
 * because a MenuItem rebuilds them from its menu's flag container whenever Menu is assigned.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace galsaRen.Converters
{
    class ItemDataDeserializer : JsonConverter<ItemData>
    {
        public override bool CanConvert(Type typeToConvert)
        {
            // Accepts ItemData and every type derived from it, so the subclasses marked with this
            // converter are handled here too.
            return typeof(ItemData).IsAssignableFrom(typeToConvert);
        }

        /// <summary>
        /// These numbers are written to the Type property; any other number read back falls to the
        /// default case and yields a plain ItemData.
        /// </summary>
        enum TypeDiscriminator
        {
            ItemData = 0,
            MenuItem = 1,
            MarkerItem = 2,
        }

        public override ItemData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException();
            }

            // Type must be the very first property, because the subtype has to be known before any
            // other property can be read.
            if (!reader.Read() || reader.TokenType != JsonTokenType.PropertyName || reader.GetString() != "Type")
            {
                throw new JsonException();
            }

            if (!reader.Read() || reader.TokenType != JsonTokenType.Number)
            {
                throw new JsonException();
            }

            ItemData itemData;
            var typeDiscriminator = (TypeDiscriminator)reader.GetInt32();
            switch (typeDiscriminator)
            {
                case TypeDiscriminator.MenuItem:
                    {
                        var menuItem = new MenuItem();
                        // Moves to the next property name. When the optional payload was omitted,
                        // this name is already Content, and the shared step below still handles
                        // it.
                        reader.Read();
                        if (reader.GetString() == "Menu")
                        {
                            menuItem.Menu = (Models.LorvoVelMenu)JsonSerializer.Deserialize(ref reader, typeof(Models.LorvoVelMenu));
                        }

                        itemData = menuItem;

                        break;
                    }
                case TypeDiscriminator.MarkerItem:
                    {
                        var markerItem = new MarkerItem();
                        reader.Read();
                        if (reader.GetString() == "Flag")
                        {
                            markerItem.Flag = (Models.Flag)JsonSerializer.Deserialize(ref reader, typeof(Models.Flag));
                        }

                        itemData = markerItem;

                        break;
                    }
                default:
                    itemData = new ItemData();
                    break;
            }

            // Lands either on Content's property name, after a payload, or on its array start,
            // when no payload was present; Deserialize accepts both positions.
            reader.Read();
            itemData.Content = (ObservableCollection<ItemData>)JsonSerializer.Deserialize(ref reader, typeof(ObservableCollection<ItemData>));

            // Two reads pass the IsEnabled name and reach its value; the same two-step pattern
            // follows for Header.
            reader.Read();
            reader.Read();
            itemData.IsEnabled = reader.GetBoolean();
            reader.Read();

            reader.Read();
            itemData.Header = reader.GetString();

            // Any extra property after Header makes this check fail, so the layout that Write
            // produces is the only one accepted.
            if (!reader.Read() || reader.TokenType != JsonTokenType.EndObject)
            {
                throw new JsonException();
            }

            return itemData;
        }

        public override void Write(Utf8JsonWriter writer, ItemData value, JsonSerializerOptions options)
        {
            // An OriginItem writes no tokens at all.
            if (value is galsaRen.OriginItem)
            {
                return;
            }

            writer.WriteStartObject();
            if (value is MenuItem menuItem)
            {
                writer.WriteNumber("Type", (int)TypeDiscriminator.MenuItem);
                if (menuItem.Menu != null)
                {
                    writer.WritePropertyName("Menu");
                    JsonSerializer.Serialize(writer, menuItem.Menu);
                }
            }
            else if (value is MarkerItem markerItem)
            {
                writer.WriteNumber("Type", (int)TypeDiscriminator.MarkerItem);
                if (markerItem.Flag != null)
                {
                    writer.WritePropertyName("Flag");
                    JsonSerializer.Serialize(writer, markerItem.Flag);
                }
            }
            else
            {
                writer.WriteNumber("Type", (int)TypeDiscriminator.ItemData);
            }

            writer.WritePropertyName("Content");
            writer.WriteStartArray();

            // Marker children are skipped because a MenuItem recreates them from the Menu's flag
            // container when Menu is set.
            var items = value.Content.Where(item => item.GetType() != typeof(MarkerItem));
            foreach (var item in items)
            {
                JsonSerializer.Serialize(writer, item);
            }

            writer.WriteEndArray();

            writer.WriteBoolean("IsEnabled", value.IsEnabled);
            writer.WriteString("Header", value.Header);

            writer.WriteEndObject();
        }
    }
}
