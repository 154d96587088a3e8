/*
 * Converts message objects to and from JSON bytes. Serialization writes camel-case property names
 * and omits null values. Deserialization reads the messageType field and converts the JSON into
 * the class registered for that name, throwing for a name that has no entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Unity.Licensing.Client.Communication.Messages;

namespace Unity.Licensing.Client.Communication
{
    internal class JsonSerializer : ISerializer
    {
        private string m_Version;
        private IDictionary<string, Type> m_MessageTypeMap = new Dictionary<string, Type>();
        /// <summary>
        /// Shared by every instance; camel case makes the MessageType property come out as the
        /// messageType key that Deserialize reads. Dictionary keys, such as entitlement and context
        /// names, are written as they are.
        /// </summary>
        private static readonly JsonSerializerSettings k_JsonSettings = new JsonSerializerSettings()
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore
        };
        
        public JsonSerializer()
        {
            Version = IpcConst.ProtocolVersion;
            Encoding = IpcConst.ByteEncoding;
        }

        public Encoding Encoding { get; set; }
        public string Version
        {
            get => m_Version;
            // Setting the version rebuilds the type map from scratch and drops any
            // RegisterMessageType entries, so registrations must come after it.
            set
            {
                m_Version = value;
                InitializeVersion();
            }
        }

        private void InitializeVersion()
        {
            m_MessageTypeMap = new Dictionary<string, Type>
            {
                [HandshakeRequest.RequestMessageType] = typeof(HandshakeRequest),
                [ApiException.MessageType] = typeof(Response),
                [HandshakeResponse.ResponseMessageType] = typeof(HandshakeResponse),
                [EntitlementsRequest.RequestMessageType] = typeof(EntitlementsRequest),
                [EntitlementsResponse.ResponseMessageType] = typeof(EntitlementsResponse)
            };
        }
        

        /// <summary>
        /// Adds or replaces an entry; the map compares names exactly, case included.
        /// </summary>
        internal void RegisterMessageType<T>(string messageTypeName)
        {
            m_MessageTypeMap[messageTypeName] = typeof(T);
        }
        
        public byte[] Serialize<T>(T obj)
        {
            var json = JsonConvert.SerializeObject(obj, k_JsonSettings);
            return Encoding.GetBytes(json);
        }

        /// <summary>
        /// Any exception here, from bad JSON, a missing messageType or an unmapped name, is caught
        /// by ApiPipeHandler, which answers with an error response.
        /// </summary>
        public object Deserialize(byte[] bytes, int index, int length)
        {
            var json = JObject.Parse(Encoding.GetString(bytes, index, length));
            var messageTypeToken = json.GetValue("messageType");
            var messageType = messageTypeToken.Value<string>();

            if (messageType != null &&
                m_MessageTypeMap.TryGetValue(messageType, out var type))
            {
                return json.ToObject(type);
            }

            throw new InvalidOperationException($"Unsuported messageType: {messageType} in version {Version}");
        }
    }
}
