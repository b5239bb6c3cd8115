// Stand-in for the COM control's data object (CWData), which exists only on Windows.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using CWDSLib;

namespace Stubs
{
    /// <summary>
    /// A value and named attributes, each attribute a CWData of its own.
    /// </summary>
    public class Data : CWData
    {
        private readonly OrderedDictionary m_Attributes = new OrderedDictionary();

        public object Value { get; set; }

        public Data()
        {
        }

        public Data(object value)
        {
            Value = value;
        }

        /// <summary>
        /// A new Data holding value, or a copy of it when it is a CWData.
        /// </summary>
        internal static Data Copy(object value)
        {
            Data data = new Data();
            if (value is CWData source)
            {
                data.CopyFrom(source);
            }
            else
            {
                data.Value = value;
            }
            return data;
        }

        public CWData GetAttribute(object Name, object Default)
        {
            return (CWData)m_Attributes[Convert.ToString(Name)] ?? Copy(Default);
        }

        public void SetAttribute(object Name, object Value)
        {
            m_Attributes[Convert.ToString(Name)] = Copy(Value);
        }

        public bool HasAttribute(object Name)
        {
            return m_Attributes.Contains(Convert.ToString(Name));
        }

        public void DeleteAttribute(object Name)
        {
            m_Attributes.Remove(Convert.ToString(Name));
        }

        public void CopyFrom(CWData Source)
        {
            SetFromFlexString(Source.GetFlexString());
        }

        public void Reset()
        {
            Value = null;
            m_Attributes.Clear();
        }

        public object GetAttributeNames()
        {
            string[] names = new string[m_Attributes.Count];
            m_Attributes.Keys.CopyTo(names, 0);
            return names;
        }

        /// <summary>
        /// TypeCode:length:value{length:name=attribute;...}, the attributes written the same way.
        /// </summary>
        public object GetFlexString()
        {
            StringBuilder text = new StringBuilder();
            string value = Value is double number ? number.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(Value, CultureInfo.InvariantCulture);
            text.Append(Convert.GetTypeCode(Value)).Append(':').Append(value.Length).Append(':').Append(value).Append('{');
            foreach (DictionaryEntry attribute in m_Attributes)
            {
                string name = (string)attribute.Key;
                text.Append(name.Length).Append(':').Append(name).Append('=');
                text.Append(((CWData)attribute.Value).GetFlexString()).Append(';');
            }
            return text.Append('}').ToString();
        }

        public void SetFromFlexString(object FlexString)
        {
            int at = 0;
            Read((string)FlexString, ref at);
        }

        private void Read(string text, ref int at)
        {
            Reset();
            int colon = text.IndexOf(':', at);
            TypeCode type = (TypeCode)Enum.Parse(typeof(TypeCode), text.Substring(at, colon - at));
            at = colon + 1;
            string value = ReadString(text, ref at);
            Value = type == TypeCode.Empty ? null : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            at++;
            while (text[at] != '}')
            {
                string name = ReadString(text, ref at);
                at++;
                Data attribute = new Data();
                attribute.Read(text, ref at);
                m_Attributes[name] = attribute;
                at++;
            }
            at++;
        }

        private static string ReadString(string text, ref int at)
        {
            int colon = text.IndexOf(':', at);
            int length = int.Parse(text.Substring(at, colon - at), CultureInfo.InvariantCulture);
            at = colon + 1 + length;
            return text.Substring(colon + 1, length);
        }
    }
}
