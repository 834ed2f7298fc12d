/*
 * Wraps RSAParameters so Json.NET can turn a key into a string and back. Each DataMember property
 * reads and writes the matching field of the held struct directly. ExportKeyString serializes
 * those eight members, and ImportKeyString deserializes a fresh instance and copies its arrays
 * across.
 */
using System.Runtime.Serialization;

using Newtonsoft.Json;

using System.Security.Cryptography;

namespace belmetro.core.Utils.Crypto
{
    [DataContract]
    public class RsaParameterSerializer
    {
        /// <summary>
        /// This is a field because RSAParameters is a struct. The setters write into it in place,
        /// while going through a property getter would change only a copy.
        /// </summary>
        private RSAParameters _rsaParameters;
        public RSAParameters RsaParameters => _rsaParameters;

        /// <summary>
        /// Json.NET writes null members by default, so a public-only key string still names all
        /// eight members, with the private ones set to null.
        /// </summary>
        [DataMember(Name = "D", IsRequired = true)]
        public byte[] D { get => _rsaParameters.D; set => _rsaParameters.D = value; }

        [DataMember(Name = "DP", IsRequired = true)]
        public byte[] DP { get => _rsaParameters.DP; set => _rsaParameters.DP = value; }

        [DataMember(Name = "DQ", IsRequired = true)]
        public byte[] DQ { get => _rsaParameters.DQ; set => _rsaParameters.DQ = value; }

        [DataMember(Name = "Exponent", IsRequired = true)]
        public byte[] Exponent { get => _rsaParameters.Exponent; set => _rsaParameters.Exponent = value; }

        [DataMember(Name = "InverseQ", IsRequired = true)]
        public byte[] InverseQ { get => _rsaParameters.InverseQ; set => _rsaParameters.InverseQ = value; }

        [DataMember(Name = "Modulus", IsRequired = true)]
        public byte[] Modulus { get => _rsaParameters.Modulus; set => _rsaParameters.Modulus = value; }

        [DataMember(Name = "P", IsRequired = true)]
        public byte[] P { get => _rsaParameters.P; set => _rsaParameters.P = value; }

        [DataMember(Name = "Q", IsRequired = true)]
        public byte[] Q { get => _rsaParameters.Q; set => _rsaParameters.Q = value; }

        public RsaParameterSerializer(RSAParameters rsaParameters)
        {
            this._rsaParameters = rsaParameters;
        }

        public RsaParameterSerializer(string key)
        {
            _rsaParameters = new RSAParameters();
            ImportKeyString(key);
        }

        public RsaParameterSerializer()
        {
            _rsaParameters = new RSAParameters();
        }

        public string ExportKeyString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public void ImportKeyString(string keyString)
        {
            // A string that deserializes to null makes Copy throw NullReferenceException when it
            // reads the members.
            Copy(JsonConvert.DeserializeObject<RsaParameterSerializer>(keyString));
        }

        /// <summary>
        /// The arrays are assigned by reference, so this instance and keyData share the same arrays
        /// afterwards.
        /// </summary>
        public void Copy(RsaParameterSerializer keyData)
        {
            this.D = keyData.D;
            this.DP = keyData.DP;
            this.DQ = keyData.DQ;
            this.Exponent = keyData.Exponent;
            this.InverseQ = keyData.InverseQ;
            this.Modulus = keyData.Modulus;
            this.P = keyData.P;
            this.Q = keyData.Q;
        }
    }
}
