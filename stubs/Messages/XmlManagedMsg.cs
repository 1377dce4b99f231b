// Stand-in for the product's generated message base library (XmlManagedMsg): the message base
// classes, the XML encoder and decoder (handed on to System.Xml.Serialization) and the traversal
// contract.
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

/// <summary>
/// Base of every message. Field ids index the message's public properties.
/// </summary>
public class CSMessageBase
{
    public int getNameToFieldId(string name)
    {
        return System.Array.FindIndex(GetType().GetProperties(), p => p.Name == name);
    }

    public void getFieldValue(int fieldId, ref object value)
    {
        PropertyInfo[] fields = GetType().GetProperties();
        value = fieldId >= 0 && fieldId < fields.Length ? fields[fieldId].GetValue(this) : null;
    }

    public void setFieldValue(int fieldId, object value)
    {
        PropertyInfo[] fields = GetType().GetProperties();
        if (fieldId >= 0 && fieldId < fields.Length && fields[fieldId].CanWrite)
        {
            fields[fieldId].SetValue(this, value);
        }
    }
}

/// <summary>
/// Base of every response message.
/// </summary>
public class ProcessingInfoBase : CSMessageBase
{
}

/// <summary>
/// Error response; a ...FieldSpecified flag tells whether its field was given a value.
/// </summary>
public class GenericResp : ProcessingInfoBase
{
    private int _errorCode;
    private string _errorMessage;

    public int errorCode { get => _errorCode; set { _errorCode = value; errorCodeFieldSpecified = true; } }
    public string errorMessage { get => _errorMessage; set { _errorMessage = value; errorMessageFieldSpecified = true; } }
    public bool errorCodeFieldSpecified { get; set; }
    public bool errorMessageFieldSpecified { get; set; }
}

namespace XmlManagedMsg
{
    public class Fdef
    {
        public string Name { get; set; }
        public uint HashId { get; set; }
    }

    public interface XMLTraverseHandler
    {
        void Visit(object objectVal, Fdef field, object fieldObject);
    }

    public static class XMLEncoder
    {
        public static string encode(object message)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(message.GetType()).Serialize(writer, message);
                return writer.ToString();
            }
        }
    }

    public static class XMLDecoder
    {
        /// <summary>
        /// Reads the XML into the given message, field by field.
        /// </summary>
        public static void ReadXml(string xml, object message)
        {
            object decoded;
            using (var reader = new StringReader(xml))
            {
                decoded = new XmlSerializer(message.GetType()).Deserialize(reader);
            }
            foreach (PropertyInfo field in message.GetType().GetProperties())
            {
                if (field.CanWrite)
                {
                    field.SetValue(message, field.GetValue(decoded));
                }
            }
        }
    }
}
