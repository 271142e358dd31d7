/*
 * Two encoding helpers. cBase32 converts bytes to and from Base32 text with the standard A-Z2-7
 * alphabet and '=' padding to a multiple of eight characters, and adds string wrappers that map
 * each character to one byte. cSecurePassword derives a Triple DES key from a passphrase to wrap
 * exported RSA keys. It encrypts passwords by mixing in random salt bytes and encrypting with RSA,
 * optionally again with a key from a named key container. Rsa must be set through CreateNewKey or
 * SetRsaKey before the other operations.
 */
using System.Security;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace LORDALIX.Security
    {
    /// <summary>
    /// Base32 encoding/decoding utilities.
    /// </summary>
    public static class cBase32
        {
        /// <summary>
        /// Bits per input byte and per output character; every output character carries five bits.
        /// </summary>
        private const int IN_BYTE_SIZE = 8;
        private const int OUT_BYTE_SIZE = 5;



        private static char[] alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".ToCharArray();

        /// <summary>
        /// Walks the input five bits at a time, where bitPos is the offset of the next group within
        /// the current byte. When a group crosses into the next byte (bitPos above 3), its high
        /// bits come from this byte and its low bits from the next, or from zeros past the end. For
        /// the single byte 0xFF, the first group gives 31 ('7'). The second takes the last three
        /// bits 111 shifted left by two, giving 28 ('4'). Padding then yields "74======".
        /// </summary>
        public static string Encode(byte[] data)
            {
            int bytePos = 0;
            int bitPos = 0;

            int charIndex = 0;

            // The capacity is only a starting size for the builder; the final length comes from
            // the loop and the padding below.
            StringBuilder sb = new StringBuilder((data.Length + IN_BYTE_SIZE - 1) * IN_BYTE_SIZE / OUT_BYTE_SIZE);


            while (bytePos < data.Length)
                {
                int d = (data[bytePos] >= 0) ? data[bytePos] : data[bytePos] + 256;
                int nd;

                if (bitPos > IN_BYTE_SIZE - OUT_BYTE_SIZE)
                    {
                    if (bytePos + 1 < data.Length)
                        nd = (data[bytePos + 1] >= 0) ? data[bytePos + 1] : data[bytePos + 1] + 256;
                    else
                        nd = 0;


                    charIndex = (d & (0xFF >> bitPos));
                    bitPos = (bitPos + OUT_BYTE_SIZE) % IN_BYTE_SIZE;
                    charIndex <<= bitPos;
                    charIndex |= (nd >> (IN_BYTE_SIZE - bitPos));
                    bytePos++;
                    }
                else
                    {
                    charIndex = (d >> (IN_BYTE_SIZE - (bitPos + OUT_BYTE_SIZE))) & 31;
                    bitPos = (bitPos + OUT_BYTE_SIZE) % IN_BYTE_SIZE;

                    if (bitPos == 0)
                        bytePos++;

                    }

                sb.Append(alphabet[charIndex]);
                }


            // Pads with '=' to the next multiple of eight characters, so one input byte gives two
            // characters plus six '=', and five bytes give exactly eight characters with no
            // padding.
            if ((sb.Length % IN_BYTE_SIZE) != 0)
                {
                int n = ((sb.Length / IN_BYTE_SIZE) + 1) * IN_BYTE_SIZE;
                while (sb.Length < n)
                    sb.Append('=');
                }

            return sb.ToString();
            }
        /// <summary>
        /// Each char becomes one byte, so only characters up to U+00FF are accepted. Any higher
        /// character, and a null or empty string, give null instead of an encoding.
        /// </summary>
        public static string Encode(String Secret)
            {
            if (String.IsNullOrEmpty(Secret)) return null;
            byte[] arr = new byte[Secret.Length];
            for (int n = 0; n < Secret.Length; n++)
                {
                char ch = Secret[n];
                if (ch > 255) return null;
                arr[n] = (byte)ch;
                }

            return Encode(arr);
            }
        /// <summary>
        /// Accepts only lengths that are multiples of eight, the only lengths for which Length*5
        /// divides by 8, and ignores case. bits counts the free low bits left in buffer. A value
        /// that fits is shifted in; otherwise its top bits complete the byte, which is stored.
        /// Decoding "74======" stores 255 from '7' and '4', then trims the five-byte result to one
        /// byte.
        /// </summary>
        public static byte[] Decode(string EncodedString)
            {
            if (string.IsNullOrEmpty(EncodedString)) return null;
            if ((EncodedString.Length * 5 % 8) != 0) return null;

            EncodedString = EncodedString.ToLower();
            string abc = "abcdefghijklmnopqrstuvwxyz234567";
            // Sized for a padding-free input; trailing padding later shrinks it.
            byte[] res = new byte[EncodedString.Length * 5 / 8];
            int byt = 0;
            int bits = 8;
            int buffer = 0;
            int offset = 0;

            for (int n = 0; n < EncodedString.Length; n++)
                {
                int value = abc.IndexOf(EncodedString[n]);
                if (value == -1)
                    {
                    // Everything from the first '=' to the end must be '='. The count tells how
                    // many bytes the last eight-character group really holds: 6 means 1, 4 means
                    // 2, 3 means 3 and 1 means 4. So the result drops 4, 3, 2 or 1 bytes. Any
                    // other count, or any other character outside the alphabet, returns null.
                    if (EncodedString[n] == '=')
                        {
                        int m = 0;

                        for (; n < EncodedString.Length; n++)
                            {
                            if (!(EncodedString[n] == '='))
                                return null;
                            ++m;
                            }
                        int lastLength;
                        switch (m)
                            {
                            case 6:
                                lastLength = (res.Length - 4);
                                break;
                            case 4:
                                lastLength = (res.Length - 3);
                                break;
                            case 3:
                                lastLength = (res.Length - 2);
                                break;
                            case 1:
                                lastLength = (res.Length - 1);
                                break;
                            default:
                                return null;
                            }

                        byte[] lastOutput = new byte[lastLength];
                        for (int i = 0; i < lastLength; i++)
                            {
                            lastOutput[i] = res[i];
                            }
                        res = lastOutput;
                        }
                    else
                        return null;
                    }
                else
                    {
                    if (bits > 5)
                        {
                        offset = (value << (bits - 5));
                        buffer |= offset;
                        bits -= 5;
                        }
                    else
                        {
                        offset = (value >> (5 - bits));
                        buffer |= offset;
                        res[byt++] = (byte)buffer;
                        // Shifting by 3 + bits puts the value's unused low bits at the top of the
                        // next byte. Its already used high bits land above bit 7 and are dropped
                        // by the next byte cast.
                        buffer = value << (3 + bits);
                        bits += 3;
                        }
                    }
                }

            return res;
            }

        /// <summary>
        /// Succeeds only when Decode succeeds and every byte is at least 32. Each byte becomes the
        /// char with the same code, the inverse of Encode(String) for text without control
        /// characters.
        /// </summary>
        public static bool TryDecode(string EncodedString, out String DecodedString)
            {
            DecodedString = null;

            var data = Decode(EncodedString);

            if (data == null) return false;

            string str = "";
            for (int n = 0; n < data.Length; n++)
                {
                byte b = data[n];
                if (b < 32) return false;
                    

                str += ((char)b).ToString();
                }

            DecodedString = str;


            return true;
            }
        /// <summary>
        /// Removes the trailing '=' padding only; Decode rejects the result unless its length is
        /// still a multiple of eight.
        /// </summary>
        public static string Trim(String EncodedString)
            {
            return EncodedString.TrimEnd(new char[] { '=' });
            }
        }


    /// <summary>
    /// Holds the Triple DES transform built from the passphrase, the main RSA key and an optional
    /// RSA key from a named key container; Dispose clears all three.
    /// </summary>
    public class cSecurePassword : IDisposable
        {
        public TripleDES TDESAlgorithm;
        public static cSecurePassword Instance;

        /// <summary>
        /// Base64-encodes the UTF-8 passphrase R times, hashes the result with MD5 and uses the
        /// 16-byte hash as the Triple DES key, with ECB mode and PKCS7 padding. The same passphrase
        /// and R always give the same key, which lets SetRsaKey decrypt what GetRsaKey produced.
        /// Any exception, such as one from a null passphrase, is swallowed and leaves TDESAlgorithm
        /// null. The key wrapping methods then throw.
        /// </summary>
        void Init(string Passphrase, int R)
            {
            try
                {

                String p = Passphrase;
                UTF8Encoding cUTF8 = new UTF8Encoding();

                for (int n = 0; n < R; n++)
                    p = Convert.ToBase64String(cUTF8.GetBytes(p));

                var cMD5 = System.Security.Cryptography.MD5.Create();
                try
                    {

                    byte[] hashMd5 = cMD5.ComputeHash(cUTF8.GetBytes(p));


                    TDESAlgorithm = System.Security.Cryptography.TripleDES.Create();

                    TDESAlgorithm.Key = hashMd5;
                    TDESAlgorithm.Mode = System.Security.Cryptography.CipherMode.ECB;
                    TDESAlgorithm.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    }
                finally
                    {
                    cMD5.Clear();
                    }
                }
            catch
                {

                }

            }
        
        
        public RSACryptoServiceProvider Rsa = null;
        public RSACryptoServiceProvider RsaStore = null;

        public cSecurePassword(string PassPhrase)
            {
            try
                {
                Init(PassPhrase, 8);
                }
            catch
                {

                }
            }

        /// <summary>
        /// Each key is released in its own try, so a failure clearing one does not stop the others;
        /// TDESAlgorithm is cleared but keeps its reference.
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
            catch
                {

                }
            try
                {
                if (Rsa != null)
                    {
                    Rsa.Clear();
                    Rsa.Dispose();
                    Rsa = null;
                    }
                }
            catch
                {

                }

            try
                {
                TDESAlgorithm?.Clear();
                }
            catch
                {

                }
            }

        public void CreateNewKey()
            {
            // Replaces Rsa with a fresh 1024-bit key pair, whose 128-byte ciphertext blocks match
            // the block size RsaDecode splits on.
            Rsa = new RSACryptoServiceProvider(1024);
            }
        /// <summary>
        /// Exports the key as a CSP blob, with the private part only when WithPrivate is true, then
        /// salts it, encrypts it with the passphrase-derived Triple DES key and returns Base64.
        /// SetRsaKey with the same passphrase reverses these steps.
        /// </summary>
        public string GetRsaKey(bool WithPrivate)
            {
            var arr = Rsa.ExportCspBlob(WithPrivate);

            var SaltText = Salt(arr);

            byte[] resultArray;
            using (var TDESAlgorithm_inst = TDESAlgorithm.CreateEncryptor())
                {
                resultArray = TDESAlgorithm_inst.TransformFinalBlock(SaltText, 0, SaltText.Length);
                }


            return Convert.ToBase64String(resultArray);
            }

        /// <summary>
        /// Decrypts and unsalts a string made by GetRsaKey, then imports it as the new Rsa. With a
        /// StoreName, RsaStore is opened on that key container, in the machine store when
        /// UseMaschineStore is set. The CSP creates the container's key if it doesn't exist yet.
        /// Encode and Decode then add a second RSA layer with it.
        /// </summary>
        public void SetRsaKey(String KeyString, String StoreName = null, bool UseMaschineStore = false)
            {
            var cipherArr = Convert.FromBase64String(KeyString);
            byte[] SaltText;
            using (var TDESAlgorithm_inst = TDESAlgorithm.CreateDecryptor())
                {
                SaltText = TDESAlgorithm_inst.TransformFinalBlock(cipherArr, 0, cipherArr.Length);
                }


            byte[] arr  = UnSalt(SaltText);

            Rsa = new RSACryptoServiceProvider();
            Rsa.ImportCspBlob(arr);

            if (StoreName != null)
                {
                var CspParams = new CspParameters() { KeyContainerName = StoreName, Flags = CspProviderFlags.NoPrompt };
                if (UseMaschineStore)
                    CspParams.Flags |= CspProviderFlags.UseMachineKeyStore;
                RsaStore = new RSACryptoServiceProvider(1024, CspParams);

                }

            }

        private static void GetSalt(byte[] Salt)
            {
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                rng.GetBytes(Salt);
            }


        /// <summary>
        /// The output holds two length bytes, then each data byte followed by one random byte, then
        /// random bytes until at least 32 salted bytes follow the header. For 3 data bytes, arrLen
        /// is 6 and saltLen 32. The 34-byte result is [3, 0, d0, r0, d1, r1, d2, r2] followed by 26
        /// random bytes. 20 data bytes give 42 bytes with no random tail.
        /// </summary>
        public static byte[] Salt(byte[] Data)
            {
            int arrLen = Data.Length * 2;
            int saltLen = arrLen;
            if (saltLen < 32)
                saltLen = 32;

            byte[] arrP = new byte[Data.Length];
            GetSalt(arrP);

            byte[] arrOut = new byte[saltLen + 2];
            // Only the first two bytes of BitConverter's output are kept, which UnSalt reads back
            // as low byte then high byte.
            byte[] arrLenIn = BitConverter.GetBytes(Data.Length);
            arrOut[0] = arrLenIn[0];
            arrOut[1] = arrLenIn[1];

            for (int n = 0; n < Data.Length; n++)
                {
                arrOut[2 * n + 2] = Data[n];
                arrOut[2 * n + 3] = arrP[n];
                }

            if (arrLen < saltLen)
                {
                byte[] arr2 = new byte[saltLen - arrLen];
                GetSalt(arr2);
                for (int n = arrLen; n < saltLen; n++)
                    arrOut[n + 2] = arr2[n - arrLen];
                }

            return arrOut;
            }


        /// <summary>
        /// Reads the length from the first two bytes and takes every other byte from index 2,
        /// skipping the random ones. It returns null when twice the stated length exceeds the array
        /// length.
        /// </summary>
        public static byte[] UnSalt(byte[] Data)
            {
            int cnt = Data[0] + 256 * Data[1];
            if ((cnt * 2) > Data.Length) return null;

            byte[] arrOut = new byte[cnt];
            for(int n=0;n< cnt;n++)
                arrOut[n] = Data[2 * n + 2];

            return arrOut;
            }


        /// <summary>
        /// Encrypts in 64-byte chunks with OAEP padding and concatenates the results. Each chunk
        /// turns into one ciphertext block the size of the key, which is 128 bytes for a 1024-bit
        /// key. So 34 salted bytes give 128 bytes, and 128 bytes give 256.
        /// </summary>
        static byte[] RsaEncode(RSACryptoServiceProvider Rsa, byte[] arr)
            {
            List<byte[]> l = new List<byte[]>();
            int len = 0;
            for (int n = 0; n < arr.Length; n += 64)
                {
                int blocksize = 64;
                if (n + blocksize > arr.Length) blocksize = (arr.Length - n);
                byte[] arrPart = new byte[blocksize];
                Array.Copy(arr, n, arrPart, 0, blocksize);

                arrPart = Rsa.Encrypt(arrPart, true);
                len += arrPart.Length;
                l.Add(arrPart);
                }

            byte[] arr2 = new byte[len];
            int pos = 0;
            foreach (var a in l)
                {
                Array.Copy(a, 0, arr2, pos, a.Length);
                pos += a.Length;
                }


            return arr2;
            }
        /// <summary>
        /// Splits the input into 128-byte blocks, one per chunk produced by RsaEncode with a
        /// 1024-bit key, decrypts each with OAEP and joins the plaintexts in order.
        /// </summary>
        static byte[] RsaDecode(RSACryptoServiceProvider Rsa, byte[] arr)
            {
            List<byte[]> l = new List<byte[]>();
            int len = 0;
            for (int n = 0; n < arr.Length; n += (1024 / 8))
                {
                int blocksize = (1024 / 8);
                if (n + blocksize > arr.Length) blocksize = (arr.Length - n - 1);

                byte[] arrPart = new byte[blocksize];
                Array.Copy(arr, n, arrPart, 0, blocksize);

                arrPart = Rsa.Decrypt(arrPart, true);
                len += arrPart.Length;
                l.Add(arrPart);
                }

            byte[] arr2 = new byte[len];
            int pos = 0;
            foreach (var a in l)
                {
                Array.Copy(a, 0, arr2, pos, a.Length);
                pos += a.Length;
                }


            return arr2;
            }
        /// <summary>
        /// Salts the UTF-8 bytes, encrypts them with Rsa and then, if set, with RsaStore, and
        /// returns Base64. For "abc" the 34 salted bytes become 128 bytes (172 Base64 characters),
        /// or 256 bytes (344 characters) with the second layer. Any failure, such as an unset Rsa
        /// or a null password, returns an empty string.
        /// </summary>
        public string Encode(string Password)
            {
            try
                {
                System.Text.UTF8Encoding cUtf8 = new System.Text.UTF8Encoding();
                var arrP = cUtf8.GetBytes(Password);

                var SaltP = Salt(arrP);

                var resultP = RsaEncode(Rsa, SaltP);
                if (RsaStore != null)
                    resultP = RsaEncode(RsaStore, resultP);

                return Convert.ToBase64String(resultP);
                }
            catch
                {

                }
            return "";
            }
        public string Decode(string Message)
            {
            try
                {
                System.Text.UTF8Encoding cUtf8 = new System.Text.UTF8Encoding();
                byte[] arrP = Convert.FromBase64String(Message);
                // Removes the RsaStore layer first, since Encode added it last. If that fails, the
                // bytes are kept as they are, so messages encoded without the second layer still
                // decode.
                if (RsaStore != null)
                    {
                    try
                        {
                        var arrS = RsaDecode(RsaStore, arrP);
                        arrP = arrS;
                        }
                    catch
                        {

                        }
                    }
                arrP = RsaDecode(Rsa, arrP);
                
                var Stext = UnSalt(arrP);
                // A failed length check in UnSalt returns an empty string, while an exception
                // anywhere returns null.
                if (Stext == null) return "";


                string resultP = cUtf8.GetString(Stext);

                return resultP;
                }
            catch
                {

                }
            return null;
            }
        /// <summary>
        /// Signs the UTF-8 bytes with Rsa using MD5 as the hash and returns Base64. VerifySinature
        /// checks such a signature, and a Signature that isn't valid Base64 makes it throw rather
        /// than return false.
        /// </summary>
        public string GetSignature(String Message)
            {
            System.Text.UTF8Encoding cUtf8 = new System.Text.UTF8Encoding();
            var arrP = cUtf8.GetBytes(Message);

            var signature = Rsa.SignData(arrP, System.Security.Cryptography.MD5.Create());


            return Convert.ToBase64String(signature);


            }
        public bool VerifySinature(String Message, string Signature)
            {
            System.Text.UTF8Encoding cUtf8 = new System.Text.UTF8Encoding();
            var arrP = cUtf8.GetBytes(Message);

            return Rsa.VerifyData(arrP, System.Security.Cryptography.MD5.Create(), Convert.FromBase64String(Signature));
            }

        /// <summary>
        /// A null result from Decode makes the loop throw, which is caught and returns null; an
        /// empty result gives an empty SecureString.
        /// </summary>
        public SecureString DecodeSecure(String Message)
            {
            try
                {
                var str = this.Decode(Message);

                SecureString result = new SecureString();

                for(int n=0;n<str.Length;n++)
                    result.AppendChar(str[n]);

                return result;
                }
            catch
                {

                }
            return null;
            }
        }
    }
