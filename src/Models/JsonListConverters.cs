namespace Brarovo.Front.Api.WebKDS.Models {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Конвертер JSON массива объектов (с полем guid) в Dictionary&lt;Guid, T&gt;.
    /// Сервер отдает массивы, клиент ожидает объекты по guid.
    /// </summary>
    public sealed class ArrayToDictionaryConverter<T> : JsonConverter where T : class {
        public override bool CanConvert(Type objectType) {
            return typeof(Dictionary<Guid, T>).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            var dict = new Dictionary<Guid, T>();
            // Load JSON into JToken to handle arrays and dictionaries without re-parsing the reader.
            var token = JToken.Load(reader);

            if (token.Type == JTokenType.Null) {
                return dict;
            }

            if (token.Type == JTokenType.Array) {
                // Array form: each element is deserialized as T, then keyed by its Guid property.
                var list = token.ToObject<List<T>>(serializer);
                if (list != null) {
                    foreach (var item in list) {
                        // Found by reflection, so T must expose a property named exactly "Guid" of
                        // type Guid; items without it are dropped.
                        var guidProp = item.GetType().GetProperty("Guid");
                        if (guidProp != null) {
                            var guid = (Guid)guidProp.GetValue(item);
                            // Items with an empty guid are skipped; with duplicate guids the later
                            // item replaces the earlier one.
                            if (guid != Guid.Empty) {
                                dict[guid] = item;
                            }
                        }
                    }
                }
                return dict;
            }

            if (token.Type == JTokenType.Object) {
                // Object form is already keyed by guid and is taken as is; any other token type
                // yields an empty dictionary.
                return token.ToObject<Dictionary<Guid, T>>(serializer) ?? dict;
            }

            return dict;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            if (value is not Dictionary<Guid, T> dict) {
                writer.WriteNull();
                return;
            }
            // Written back as an array of values, so a round trip turns the object form into the
            // array form.
            serializer.Serialize(writer, dict.Values.ToList());
        }
    }

    /// <summary>Converter from JSON array (primitives or objects with id) to List&lt;Guid&gt;.</summary>
    public sealed class GuidListFromArrayOrObjectsConverter : JsonConverter {
        private readonly string[] _idKeys;

        public GuidListFromArrayOrObjectsConverter() {
            // Keys are tried in this order; the first one present decides the id, even if the ones
            // after it would parse.
            _idKeys = new[] { "queueId", "guid", "id" };
        }

        public GuidListFromArrayOrObjectsConverter(string key1, string key2, string key3) {
            _idKeys = new[] { key1, key2, key3 };
        }

        public override bool CanConvert(Type objectType) {
            return typeof(List<Guid>).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            var token = JToken.Load(reader);
            var list = new List<Guid>();
            if (token.Type == JTokenType.Null) {
                return list;
            }

            if (token.Type == JTokenType.Array) {
                foreach (var item in (JArray)token) {
                    if (item.Type == JTokenType.Object) {
                        var obj = (JObject)item;
                        foreach (var key in _idKeys) {
                            // Key names match case-insensitively, so "GUID" and "Id" are also
                            // accepted.
                            var prop = obj.Property(key, StringComparison.OrdinalIgnoreCase);
                            if (prop != null) {
                                // If the first found key does not hold a guid, the element is
                                // skipped and later keys are not tried.
                                if (!Guid.TryParse(prop.Value.ToString(), out var guid)) break;
                                list.Add(guid);
                                break;
                            }
                        }
                    }
                    else {
                        // элементом массива идет просто guid в виде строки
                        if (Guid.TryParse(item.ToString(), out var guid)) {
                            list.Add(guid);
                        }
                    }
                }
                return list;
            }

            // Single value
            if (Guid.TryParse(token.ToString(), out var single)) {
                list.Add(single);
            }
            return list;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            if (value is not List<Guid> list) {
                writer.WriteNull();
                return;
            }
            serializer.Serialize(writer, list);
        }
    }
}
