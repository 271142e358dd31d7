/*
 * Protects passwords with RSA, moves RSA key material around in a salted, 3DES-wrapped form, and
 * supplies attributes and reflection helpers for configuration members. A cSecurePassword builds
 * its 3DES key from a passphrase in the constructor. A caller must then create a key with
 * CreateNewKey or load one with SetRsaKey before exporting, encoding, decoding or signing, because
 * each of these uses the Rsa field. Encode salts UTF-8 bytes, RSA-encrypts them in chunks and,
 * when a container key is set, encrypts again with it; Decode undoes the layers in reverse order.
 * On the configuration side, cPropertyInfo wraps one reflected field or property of an object, and
 * its parent dictionary keeps extra state for each FullName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Windows.Forms;

#region LiamSecurity
namespace LORDALIX.Security
{
    public class cSecurePassword : IDisposable
    {
        #region 3DES

        public System.Security.Cryptography.TripleDES TDESAlgorithm;
        public static cSecurePassword Instance;

        /// <summary>
        /// Derives the 3DES key by replacing the passphrase with the Base64 of its own UTF-8 bytes,
        /// Rounds times, then taking the 16-byte MD5 hash of the result. Any exception is swallowed
        /// and leaves TDESAlgorithm null.
        /// </summary>
        private void Init(string Passphrase, int Rounds)
        {
            try
            {
                string tStr = Passphrase;
                System.Text.UTF8Encoding pUTF8Converter = new System.Text.UTF8Encoding();

                // The string grows each round; with 8 rounds a 10-byte passphrase passes through
                // lengths 16, 24, 32, 44, 60, 80, 108 and ends at 144 characters.
                for (int i = 0; i < Rounds; i++) tStr = Convert.ToBase64String(pUTF8Converter.GetBytes(tStr));

                using (var lMd5 = System.Security.Cryptography.MD5.Create())
                {
                    byte[] KeyData = lMd5.ComputeHash(pUTF8Converter.GetBytes(tStr));
                    TDESAlgorithm = System.Security.Cryptography.TripleDES.Create();
                    TDESAlgorithm.Key = KeyData;
                    TDESAlgorithm.Mode = System.Security.Cryptography.CipherMode.ECB;
                    TDESAlgorithm.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                }
            }
            catch
            {
            };
        }


        #endregion

        public System.Security.Cryptography.RSACryptoServiceProvider Rsa = null;
        public System.Security.Cryptography.RSACryptoServiceProvider RsaStore = null;

        /// <summary>
        /// The round count is fixed at 8, so only an instance built with the same passphrase can
        /// read what GetRsaKey produced.
        /// </summary>
        public cSecurePassword(string PassPhrase)
        {
            try
            {
                Init(PassPhrase, 8);
            }
            catch { };
        }

        /// <summary>
        /// Each resource is released inside its own try block, so a failure on one still lets the
        /// others be cleared. TDESAlgorithm is cleared but not set to null.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (RsaStore != null)
                {
                    RsaStore.Clear();
                    RsaStore.Dispose();
                    RsaStore = null;
                }
            }
            catch { };


            try
            {
                if (Rsa != null)
                {
                    Rsa.Clear();
                    Rsa.Dispose();
                    Rsa = null;
                }
            }
            catch { };

            try
            {
                TDESAlgorithm?.Clear();
            }
            catch { };
        }

        public void CreateNewKey()
        {
            // RsaEncode and RsaDecode assume this 1024-bit size (128-byte blocks) in their chunk
            // arithmetic.
            Rsa = new System.Security.Cryptography.RSACryptoServiceProvider(1024);
        }

        /// <summary>
        /// Exports the key blob, with private parts when WithPrivate is true, then salts it and
        /// 3DES-encrypts it into Base64. SetRsaKey on an instance with the same passphrase reverses
        /// this. Throws if Rsa has not been created or imported.
        /// </summary>
        public string GetRsaKey(bool WithPrivate)
        {
            byte[] tData = Rsa.ExportCspBlob(WithPrivate);

            var SaltedData = Salt(tData);
            byte[] KeyStore;
            using (var lEnc = TDESAlgorithm.CreateEncryptor())
            {
                KeyStore = lEnc.TransformFinalBlock(SaltedData, 0, SaltedData.Length);
            }

            return Convert.ToBase64String(KeyStore);
        }

        public void SetRsaKey(string KeyString, string StoreName = null, bool UseMaschineStore = false)
        {
            byte[] tData = Convert.FromBase64String(KeyString);

            byte[] tData2;
            using (var lDec = TDESAlgorithm.CreateDecryptor())
            {
                tData2 = lDec.TransformFinalBlock(tData, 0, tData.Length);
            }

            var Key = UnSalt(tData2);

            Rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
            Rsa.ImportCspBlob(Key);

            // With a StoreName, a second 1024-bit key is opened or generated in the named CSP
            // container, and NoPrompt suppresses any UI. Encode adds this key as an outer layer
            // and Decode removes it first.
            if (StoreName != null)
            {
                // Store the RSA key in the container. 
                var Store = new System.Security.Cryptography.CspParameters()
                {
                    KeyContainerName = StoreName,
                    Flags = System.Security.Cryptography.CspProviderFlags.NoPrompt
                };

                // Uses the machine-wide key store instead of the current user's.
                if (UseMaschineStore) Store.Flags |= System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore;

                RsaStore = new System.Security.Cryptography.RSACryptoServiceProvider(1024, Store);
            }
        }

        private static void GetSalt(byte[] Salt)
        {
            using (System.Security.Cryptography.RandomNumberGenerator lRand = System.Security.Cryptography.RandomNumberGenerator.Create())
                lRand.GetBytes(Salt);
        }

        /// <summary>
        /// Builds 2 + max(2·n, 32) bytes: a two-byte length header, then each data byte followed by
        /// a random byte, then random filler. Example: 3 data bytes give TotalLen 6, SecureLen 32
        /// and a 34-byte result. The data sits at indexes 2, 4 and 6, and all other bytes are
        /// random.
        /// </summary>
        public static byte[] Salt(byte[] Data)
        {
            int TotalLen = Data.Length * 2;
            int SecureLen = TotalLen;
            if (SecureLen < 32) SecureLen = 32;

            byte[] MaschineSalt = new byte[Data.Length];
            GetSalt(MaschineSalt);

            var result = new byte[SecureLen + 2];

            // Only the two lowest bytes of the length are kept, and UnSalt reads them low byte
            // first, matching BitConverter on little-endian machines.
            byte[] len = System.BitConverter.GetBytes(Data.Length);
            result[0] = len[0];
            result[1] = len[1];

            for (int i = 0; i < Data.Length; i++)
            {
                result[2 * i + 2] = Data[i];
                result[2 * i + 3] = MaschineSalt[i];
            }

            if (TotalLen < SecureLen)
            {
                var NSalt = new byte[SecureLen - TotalLen];
                GetSalt(NSalt);
                // The +2 skips the header; filler starts right after the interleaved pairs.
                for (int i = TotalLen; i < SecureLen; i++) result[i + 2] = NSalt[i - TotalLen];
            }

            return result;
        }

        /// <summary>
        /// Reads the length header and takes every second byte from index 2. For the 34-byte
        /// example with length 3, 6 ≤ 34, so bytes 2, 4 and 6 come back. Returns null when twice
        /// the length exceeds the buffer.
        /// </summary>
        public static byte[] UnSalt(byte[] Data)
        {
            int DataUnsaltedLen = Data[0] + 256 * Data[1];

            if (DataUnsaltedLen * 2 > Data.Length) return null;

            var result = new byte[DataUnsaltedLen];

            for (int i = 0; i < DataUnsaltedLen; i++) result[i] = Data[2 * i + 2];

            return result;
        }

        /// <summary>
        /// Cuts the input into pieces of 64 bytes (128 − 64) and encrypts each one with OAEP
        /// padding (the true argument). The resulting 128-byte blocks are joined in order. Example:
        /// 34 bytes give one piece and 128 bytes of output; 100 bytes give pieces of 64 and 36 and
        /// 256 bytes of output.
        /// </summary>
        private static byte[] RsaEncode(System.Security.Cryptography.RSACryptoServiceProvider Rsa, byte[] arr)
        {
            var EncArr = new List<byte[]>();
            int totalLength = 0;
            for (int i = 0; i < arr.Length; i += (1024 / 8) - 64)
            {
                int len = (1024 / 8) - 64;
                if (i + len > arr.Length) len = arr.Length - i;

                var arr2 = new byte[len];
                Array.Copy(arr, i, arr2, 0, len);

                arr2 = Rsa.Encrypt(arr2, true);
                totalLength += arr2.Length;
                EncArr.Add(arr2);
            }

            var result = new byte[totalLength];
            int idx = 0;
            foreach (var i in EncArr)
            {
                Array.Copy(i, 0, result, idx, i.Length);
                idx += i.Length;
            }

            return result;
        }

        /// <summary>
        /// Walks the input in 128-byte ciphertext blocks, decrypts each with OAEP and joins the
        /// plaintexts in order.
        /// </summary>
        private static byte[] RsaDecode(System.Security.Cryptography.RSACryptoServiceProvider Rsa, byte[] arr)
        {
            var DecArr = new List<byte[]>();
            int totalLength = 0;
            for (int i = 0; i < arr.Length; i += (1024 / 8))
            {
                int len = (1024 / 8);
                if (i + len > arr.Length) len = arr.Length - i - 1;

                var arr2 = new byte[len];
                Array.Copy(arr, i, arr2, 0, len);

                arr2 = Rsa.Decrypt(arr2, true);
                totalLength += arr2.Length;
                DecArr.Add(arr2);
            }

            var result = new byte[totalLength];
            int idx = 0;
            foreach (var i in DecArr)
            {
                Array.Copy(i, 0, result, idx, i.Length);
                idx += i.Length;
            }

            return result;
        }

        public string Encode(string Password)
        {
            try
            {
                System.Text.UTF8Encoding pUTF8Converter = new System.Text.UTF8Encoding();
                byte[] data = pUTF8Converter.GetBytes(Password);

                var SaltedData = Salt(data);

                // Rsa must already be set; otherwise the exception is caught and an empty string
                // is returned.
                var KeyStore = RsaEncode(Rsa, SaltedData);

                // The inner output is a multiple of 128 bytes, and the outer layer cuts it again
                // into 64-byte pieces. This doubles the size, for example from 128 to 256 bytes.
                if (RsaStore != null) KeyStore = RsaEncode(RsaStore, KeyStore);

                return Convert.ToBase64String(KeyStore);
            }
            catch { };
            // Encode signals failure with an empty string, while Decode signals failure with null.
            return "";
        }

        public string Decode(string Message)
        {
            try
            {
                System.Text.UTF8Encoding pUTF8Converter = new System.Text.UTF8Encoding();
                var KeyStore = Convert.FromBase64String(Message);

                // If decrypting with the container key fails, the error is swallowed and the
                // original bytes go on to the inner key. This lets messages that were encoded
                // without the outer layer still decode.
                if (RsaStore != null)
                {
                    try
                    {
                        var tKeyStore = RsaDecode(RsaStore, KeyStore);
                        KeyStore = tKeyStore;
                    }
                    catch { };
                }

                KeyStore = RsaDecode(Rsa, KeyStore);

                byte[] data = UnSalt(KeyStore);

                // A length header that does not fit gives an empty string; any exception gives
                // null.
                if (data == null) return "";

                string tStr = pUTF8Converter.GetString(data);
                return tStr;
            }
            catch { };
            return null;
        }

        public string GetSignature(string Message)
        {
            // Signature generieren
            var pUTF8Converter = new System.Text.UTF8Encoding();
            // Signs the UTF-8 bytes with Rsa using MD5 as the hash. Verification must use the same
            // hash and a key that has the matching public part.
            byte[] SignedHashValue = Rsa.SignData(pUTF8Converter.GetBytes(Message), System.Security.Cryptography.MD5.Create());
            return Convert.ToBase64String(SignedHashValue);
        }

        public bool VerifySinature(string Message, string Signature)
        {
            // Signature verifizieren
            var pUTF8Converter = new System.Text.UTF8Encoding();
            bool Verified = Rsa.VerifyData(pUTF8Converter.GetBytes(Message), System.Security.Cryptography.MD5.Create(), Convert.FromBase64String(Signature));
            return Verified;
        }

        /// <summary>
        /// Copies Decode's result character by character into a SecureString. If Decode returns
        /// null, reading Length throws, the exception is caught and null is returned.
        /// </summary>
        public System.Security.SecureString DecodeSecure(string Message)
        {
            try
            {
                var res = Decode(Message);
                var res2 = new System.Security.SecureString();
                for (int i = 0; i < res.Length; i++) res2.AppendChar(res[i]);
                return res2;
            }
            catch { };

            return null;
        }
    }
}
#endregion

#region Config Registry Attributes
// Use this attribute to define, the Property or Field is stored as SubItem within a parent configuration
// To store a Property or Field as subitem or in a subfolder, please use this attribute

namespace LORDALIX.Configuration
{
    /// <summary>
    /// Carries an optional RegName and a ReadOnly flag. cPropertyInfo keeps the instance it was
    /// built from in its Attribute field.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field, AllowMultiple = false)]
    public sealed class RegConfigAttribute : Attribute
    {
        public string RegName { get; private set; } = null;
        public bool ReadOnly { get; private set; } = false;
        
        public RegConfigAttribute(string RegName = null, bool ReadOnly = false)
        {
            this.RegName = RegName;
            this.ReadOnly = ReadOnly;
        }

    }

    [System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field, AllowMultiple = false)]
    public sealed class RegConfigSubItemAttribute : Attribute
    {
        public string RegName { get; private set; } = null;
        
        public RegConfigSubItemAttribute(string RegName=null)
        {
            this.RegName = RegName;
        }

    }

    [System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field, AllowMultiple = false)]
    public sealed class RegConfigMetaInformation : Attribute
    {
        public RegConfigMetaInformation()
        {
        }

    }

}
#endregion

namespace LORDALIX.Configuration
{
    /// <summary>
    /// Binds one reflected member (fieldInfo) to the object that holds it (data). IsList means the
    /// member's type is generic, and value typing then uses its first type argument.
    /// </summary>
    internal class cPropertyInfo
    {
        public string Path;
        public string Name;
        public string RegName;
        public string RegPath;
        public string TypeName;

        public object data;
        public bool ReadOnly;
        internal RegConfigAttribute Attribute;

        private cConfigHelperPropertyInfos Parent;

        internal cPropertyInfo(cConfigHelperPropertyInfos Parent)
        {
            this.Parent = Parent;
        }

        /// <summary>
        /// Joins Path and Name with a backslash; an empty Path gives Name alone. For example, Path
        /// "Mail" and Name "Server" give "Mail\Server". This string is the key into the parent's
        /// FieldInfosEx.
        /// </summary>
        public string FullName
        {
            get
            {
                var tName = Path;
                if (Path != "") tName += "\\";
                tName += Name;
                return tName;
            }
        }

        public bool IsList = false;
        internal MemberInfo fieldInfo = null;
        
        /// <summary>
        /// Looks up extra state by FullName. When there is no entry, it returns a new item that is
        /// not in the dictionary, so writes to that item are not stored.
        /// </summary>
        internal cConfigHelperFieldInfoExItem FieldInfoEx
        {
            get
            {
                cConfigHelperFieldInfoExItem pFieldInfoEx;

                if((Parent.FieldInfosEx!=null) && Parent.FieldInfosEx.TryGetValue(FullName, out pFieldInfoEx))
                {
                    return pFieldInfoEx;
                }
                else
                {
                    return new cConfigHelperFieldInfoExItem();
                }
            }
        }

        /// <summary>
        /// Only FieldInfo and PropertyInfo are handled; any other member kind, or null, yields
        /// null.
        /// </summary>
        public static object GetPropertyValue(MemberInfo member, object data)
        {
            var F = member as FieldInfo;
            if (F != null) return F.GetValue(data);

            var P = member as PropertyInfo;
            if (P != null) return P.GetValue(data);

            return null;
        }

        public object GetValue()
        {
            return GetPropertyValue(fieldInfo, data);
        }

        /// <summary>
        /// Writes through whichever member kind fieldInfo is, then records IsSetByUser on the
        /// FieldInfoEx entry for this FullName.
        /// </summary>
        public void SetValue(object value, bool IsSetByUser)
        {
            var F = fieldInfo as FieldInfo;
            if (F != null) F.SetValue(data, value);

            var P = fieldInfo as PropertyInfo;
            if (P != null) P.SetValue(data, value);

            FieldInfoEx.IsSetByUser = IsSetByUser;
        }

        public static Type GetPropertyType(MemberInfo member)
        {
            var F = member as FieldInfo;
            if (F != null) return F.FieldType;

            var P = member as PropertyInfo;
            if (P != null) return P.PropertyType;

            return null;
        }

        
        public Type GetValueType()
        {
            var lType = GetPropertyType(fieldInfo);

            // For a generic list member this returns its element type; for a type with no generic
            // arguments, FirstOrDefault yields null.
            if (IsList) lType = lType.GetGenericArguments().FirstOrDefault();

            return lType;
        }

        /// <summary>
        /// Returns the underlying integral type for enum members (int for a default enum) and null
        /// for anything else.
        /// </summary>
        public Type GetEnumValueType()
        {
            var lType = GetValueType();
            if (lType != null && lType.IsEnum) return Enum.GetUnderlyingType(lType);

            return null;
        }
    }

    /// <summary>
    /// Maps names to cPropertyInfo. FieldInfosEx holds the extra state for each FullName that
    /// cPropertyInfo.FieldInfoEx reads.
    /// </summary>
    internal class cConfigHelperPropertyInfos : Dictionary<string, cPropertyInfo>
    {
        internal cConfigHelperFieldInfoEx FieldInfosEx = new cConfigHelperFieldInfoEx();
    }

    internal class cConfigHelperFieldInfoExItem
    {
        internal bool IsSetByUser = false;
        internal enumConfigPolicy Policy = enumConfigPolicy.Default;
    }

    internal class cConfigHelperFieldInfoEx : Dictionary<string, cConfigHelperFieldInfoExItem>
    {
        /// <summary>
        /// Only updates an entry that already exists; unknown names are ignored and no entry is
        /// created.
        /// </summary>
        internal void SetPolicy(string FullName, enumConfigPolicy Policy)
        {
            cConfigHelperFieldInfoExItem pInfo;
            if(TryGetValue(FullName, out pInfo)) pInfo.Policy = Policy;
        }
    }

}
