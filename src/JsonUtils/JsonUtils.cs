/*
 * Gives dynamic, member-style access to JSON and XML. JsonObject wraps a parsed Newtonsoft token:
 * member reads and the string indexer resolve through SelectToken, while the int indexer and
 * enumeration walk arrays. Scalars are turned into numbers, dates or strings by GetValue, and
 * containers come back wrapped again. XmlObject turns an XML tree into a JObject and wraps it the
 * same way. Enumeration state lives in the instance, so GetEnumerator must run before MoveNext and
 * Current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Xml.Linq;

namespace JsonUtils
{
    public class JsonObject: DynamicObject, IEnumerable, IEnumerator
    {
        private object _object;
        /// <summary>
        /// The value -1 means before the first element, so the first MoveNext lands on 0.
        /// </summary>
        private int _index = -1;

        private JsonObject(object jObject)
        {
            this._object = jObject;
        }

        public static dynamic GetDynamicJsonObject(Byte[] buf)
        {
            return GetDynamicJsonObject(buf, Encoding.UTF8);
        }

        public static dynamic GetDynamicJsonObject(Byte[] buf, Encoding encoding)
        {
            return GetDynamicJsonObject(encoding.GetString(buf));
        }

        public static dynamic GetDynamicJsonObject(string json)
        {
            object jObject = JsonConvert.DeserializeObject(json);
            return new JsonObject(jObject);
        }

        internal static dynamic GetDynamicJsonObject(JObject jObj)
        {
            return new JsonObject(jObj);
        }

        public dynamic this[string s]
        {
            get
            {
                JObject jObj = this._object as JObject;
                // s is a JSON path, so "a.b[0]" reaches nested tokens.
                var token = jObj.SelectToken(s);
                // A path that matches nothing yields null.
                if (token == null) return null;
                if (token is JValue) return GetValue(token);
                return new JsonObject(token);
            }
        }

        public dynamic this[int i]
        {
            get
            {
                if (!(this._object is JArray)) return null;
                // An index outside the array throws from JArray.
                var token = (this._object as JArray)[i];
                if (token is JValue)
                {
                    return GetValue(token);
                }
                return new JsonObject(token);
            }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = null;
            if (this._object is JArray)
            {
                var jArray = this._object as JArray;
                switch(binder.Name)
                {
                    case "Count":
                    case "Length":
                        // Count and Length both give the element count; names not handled here
                        // leave result null.
                        result = jArray.Count;
                        break;
                    case "ToList":
                        // ToList and ToArray hand back delegates, which the caller invokes to get
                        // the values as strings.
                        result = (Func<List<String>>) ( () => { 
                                        return jArray.Values().Select(x=>x.ToString()).ToList();
                                    });
                        break;
                    case "ToArray":
                        result = (Func<string[]>)( () => { 
                                        return jArray.Values().Select(x=>x.ToString()).ToArray();
                                    });
                        break;
                    
                }
                // Returning true even for unknown names makes them read as null instead of raising
                // a binder error.
                return true;
            }
            JObject jObj = this._object as JObject;
            // The member name is used as a path; a missing member likewise reads as null.
            var token = jObj.SelectToken(binder.Name);
            if (token == null) return true;
            if (token is JValue) result = GetValue(token);
            else result = new JsonObject(token);
            return true;
        }

        /// <summary>
        /// Parse order decides the type: Int32, then Int64, then DateTime (unless the text is a
        /// decimal number), then double, then the raw string. For example "42" becomes int 42 and
        /// "1.5" double 1.5. Parsing uses the current culture.
        /// </summary>
        private object GetValue(object obj)
        {
            // The token's text form is parsed, so its JSON type is lost: a JSON string "42" also
            // becomes int 42.
            string tmp = ((JValue)obj).ToString();
            int intResult;
            if (Int32.TryParse(tmp, out intResult)) return intResult;
            long longResult;
            // Numbers past the Int32 range, such as 3000000000, fall through to long.
            if (Int64.TryParse(tmp, out longResult)) return longResult;
            DateTime dateResult;
            if (!Double.TryParse(tmp, NumberStyles.Float, CultureInfo.CurrentCulture, out _) && DateTime.TryParse(tmp, out dateResult)) return dateResult;
            double doubleResult;
            if (Double.TryParse(tmp, out doubleResult)) return doubleResult;
            return tmp;
        }

        public override string ToString()
        {
            return _object.ToString();
        }

        #region IEnumerable

        public IEnumerator GetEnumerator()
        {
            // The instance is its own enumerator, so two loops over the same object at once share
            // one position.
            this._index = -1;
            return this;
        }

        public object Current
        {
            get
            {
                if (!(this._object is JArray)) return null;
                // Before the first MoveNext the index is -1, and this read throws.
                var token = (this._object as JArray)[this._index];
                if (token is JValue) return GetValue(token);
                return new JsonObject(token);
            }
        }

        public bool MoveNext()
        {
            if (!(this._object is JArray)) return false;
            this._index++;
            return (this._index < (this._object as JArray).Count);
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }

        #endregion
    }

    public class XmlObject
    {
        private static XmlReaderSettings CreateSafeSettings()
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            // A document with a DTD fails to load, and with no resolver nothing outside the input
            // is fetched.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            return settings;
        }

        public static dynamic GetDynamicJsonObject(String xmlString)
        {
            XDocument doc;
            using (XmlReader reader = XmlReader.Create(new StringReader(xmlString), CreateSafeSettings()))
            {
                doc = XDocument.Load(reader);
            }

            // Only the root's contents become the object; the root's own name is dropped.
            return JsonObject.GetDynamicJsonObject(XmlToJObject(doc.Root));
        }

        public static dynamic GetDynamicJsonObject(Stream xmlStream)
        {
            XDocument doc;
            using (XmlReader reader = XmlReader.Create(xmlStream, CreateSafeSettings()))
            {
                doc = XDocument.Load(reader);
            }

            return JsonObject.GetDynamicJsonObject(XmlToJObject(doc.Root));
        }

        private static JObject XmlToJObject(XElement node)
        {
            JObject obj = new JObject();

            // Only local names are kept, so namespace prefixes are discarded; attribute values
            // stay strings.
            foreach (var attribute in node.Attributes())
            {
                obj.Add(attribute.Name.LocalName, attribute.Value);
            }
            
            // Two or more same-named children become an array of objects, a single one a nested
            // object. An attribute sharing a child's name makes Add throw.
            foreach (var group in node.Elements().GroupBy((x) => x.Name.LocalName))
            {
                String name = group.ElementAt(0).Name.LocalName;
                if (group.Count() > 1)
                {
                    JArray array = new JArray();
                    foreach (var element in group)
                    {
                        array.Add(XmlToJObject(element));
                    }

                    obj.Add(name, array);
                }
                else
                {
                    obj.Add(name, XmlToJObject(group.ElementAt(0)));
                }
            }

            // Removing the children leaves node.Value holding only this element's own text rather
            // than all descendant text.
            node.Elements().Remove();

            if (!String.IsNullOrEmpty(node.Value))
            {
                // Text goes under Value, with underscores prefixed until the name is free. For <a
                // id="1"><b>x</b><b>y</b>t</a> the result is
                // {"id":"1","b":[{"Value":"x"},{"Value":"y"}],"Value":"t"}.
                String name = "Value";
                while (obj[name] != null)
                {
                    name = "_" + name;
                }
                obj.Add(name, node.Value);
            }


            return obj;
        }
    }
}
