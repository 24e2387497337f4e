using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace NORROTO.Utilities
{
    internal class CatalogHelpers
    {
        // DER content of the OID 1.3.6.1.4.1.311.2.1.4 (SPC_INDIRECT_DATA_OBJID)
        private const string C_OidIndirectData = "2B-06-01-04-01-82-37-02-01-04";

        /// <summary>
        /// This function is used for validating the package content by the file hashes of the Security Catalog
        /// </summary>
        /// <param name="folder">Package folder, whose files (subfolders too) are validated</param>
        /// <param name="catalog">Security Catalog file, a PKCS#7 SignedData holding a certificate trust list</param>
        /// <param name="excludedFiles">Files the catalog can't cover</param>
        /// <returns>True only when every file, less the excluded ones, has its hash in the catalog</returns>
        public static bool ValidateCatalog(string folder, string catalog, List<string> excludedFiles)
        {
            string _funName = MethodBase.GetCurrentMethod().Name;

            try
            {
                SignedCms catalogCms = new SignedCms();
                catalogCms.Decode(File.ReadAllBytes(Path.Combine(folder, catalog)));
                byte[] ctl = catalogCms.ContentInfo.Content;
                HashSet<string> catalogHashes = new HashSet<string>();
                CollectMemberHashes(ctl[0] == 0x04 ? ReadElements(ctl)[0].Value : ctl, catalogHashes);
                Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] Security Catalog holds {2} file hashes", DateTime.Now, _funName, catalogHashes.Count));

                var excluded = excludedFiles.Select(file => Path.GetFullPath(Path.Combine(folder, file)));
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(Path.GetFullPath).Except(excluded, StringComparer.OrdinalIgnoreCase))
                {
                    if (!HashFile(File.ReadAllBytes(file)).Any(catalogHashes.Contains))
                    {
                        Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][ERR][{1}] File : {2} does not match the Security Catalog", DateTime.Now, _funName, file));
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][ERR][{1}] Exception {2} is caught", DateTime.Now, _funName, e.ToString()));
                return false;
            }

            return true;
        }

        /// <summary>
        /// This function is used for collecting the digest of each member's SPC_INDIRECT_DATA in the certificate trust list
        /// </summary>
        private static void CollectMemberHashes(byte[] der, HashSet<string> hashes)
        {
            var elements = ReadElements(der);
            if (elements.Count == 2 && elements[0].Key == 0x06 && BitConverter.ToString(elements[0].Value) == C_OidIndirectData)
            {
                // values SET { SpcIndirectDataContent { data, DigestInfo { digestAlgorithm, digest } } }
                var digestInfo = ReadElements(ReadElements(ReadElements(elements[1].Value)[0].Value)[1].Value);
                hashes.Add(BitConverter.ToString(digestInfo[1].Value));
                return;
            }

            foreach (var element in elements.Where(element => (element.Key & 0x20) != 0))
            {
                CollectMemberHashes(element.Value, hashes);
            }
        }

        /// <summary>
        /// This function is used for splitting DER content into its elements, each as tag and value
        /// </summary>
        private static List<KeyValuePair<byte, byte[]>> ReadElements(byte[] der)
        {
            var elements = new List<KeyValuePair<byte, byte[]>>();
            for (int pos = 0; pos < der.Length;)
            {
                byte tag = der[pos++];
                int length = der[pos++];
                if (length > 0x80)
                {
                    for (int count = length & 0x7f, index = length = 0; index < count; index++)
                    {
                        length = (length << 8) | der[pos++];
                    }
                }

                byte[] value = new byte[length];
                Buffer.BlockCopy(der, pos, value, 0, length);
                elements.Add(new KeyValuePair<byte, byte[]>(tag, value));
                pos += length;
            }

            return elements;
        }

        /// <summary>
        /// This function is used for hashing a file as Windows catalogs do: SHA1 and SHA256 of the Authenticode image of a PE file, of the whole content of any other file
        /// </summary>
        private static IEnumerable<string> HashFile(byte[] content)
        {
            var ranges = new List<(int start, int end)> { (0, content.Length) };
            int pe = content.Length > 0x40 && content[0] == 'M' && content[1] == 'Z' ? BitConverter.ToInt32(content, 0x3c) : -1;
            if (pe > 0 && pe < content.Length - 176 && BitConverter.ToUInt32(content, pe) == 0x4550)
            {
                // The image hash leaves out the checksum, the certificate table entry and the certificates
                int checksum = pe + 24 + 64;
                int certEntry = pe + 24 + (BitConverter.ToUInt16(content, pe + 24) == 0x20b ? 144 : 128);
                int certStart = BitConverter.ToInt32(content, certEntry), certSize = BitConverter.ToInt32(content, certEntry + 4);
                ranges = new List<(int start, int end)> { (0, checksum), (checksum + 4, certEntry), (certEntry + 8, certSize > 0 ? certStart : content.Length), (certSize > 0 ? certStart + certSize : content.Length, content.Length) };
            }

            foreach (HashAlgorithm algorithm in new HashAlgorithm[] { SHA1.Create(), SHA256.Create() })
            {
                using (algorithm)
                {
                    foreach (var range in ranges)
                    {
                        algorithm.TransformBlock(content, range.start, range.end - range.start, null, 0);
                    }
                    algorithm.TransformFinalBlock(content, 0, 0);
                    yield return BitConverter.ToString(algorithm.Hash);
                }
            }
        }
    }
}
