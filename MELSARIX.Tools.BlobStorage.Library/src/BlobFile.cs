/*
 * Holds a blob's ID, raw payload and string metadata in memory, with FileName and MimeType reading
 * and writing the "filename" and "mimetype" entries of the same private dictionary that Metadata
 * exposes. Metadata assignment merges into that dictionary instead of replacing it, and FileHash
 * is derived from Payload each time it is read.
 */
using System;
using System.Collections.Generic;

namespace MELSARIX.Tools.BlobStorage.Library
{
    public class BlobFile
    {
        /// <summary>
        /// Single backing store shared by FileName, MimeType and Metadata; the Metadata getter
        /// hands out this live instance, so callers edit it directly.
        /// </summary>
        private Dictionary<string, string> metaData = new Dictionary<string, string>();

        public string ID { get; set; } = string.Empty;

        public string FileName {
            get {
                // A missing key yields an empty string instead of throwing.
                if (metaData.ContainsKey("filename")) {
                    return metaData["filename"];
                } else {
                    return string.Empty;
                }
            }

            set
            {
                if (metaData.ContainsKey("filename"))
                {
                    metaData["filename"] = value;
                }
                else
                {
                    metaData.Add("filename", value);
                }
            }
        }

        public string MimeType
        {
            get
            {
                if (metaData.ContainsKey("mimetype"))
                {
                    return metaData["mimetype"];
                }
                else
                {
                    return string.Empty;
                }
            }

            set
            {
                if (metaData.ContainsKey("mimetype"))
                {
                    metaData["mimetype"] = value;
                }
                else
                {
                    metaData.Add("mimetype", value);
                }
            }
        }

        public byte[] Payload { get; set; }

        public string FileHash
        {
            get
            {
                if(Payload != null)
                {
                    using (var md5 = System.Security.Cryptography.MD5.Create())
                    {
                        // Recomputes the MD5 on every read and strips the dashes BitConverter
                        // inserts, so "AB-CD" becomes "abcd".
                        return BitConverter.ToString(md5.ComputeHash(Payload)).Replace("-", "").ToLowerInvariant();
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public bool IsEmpty
        {
            get
            {
                // FileName and MimeType live in the dictionary, so setting either, even to an
                // empty string, makes the file non-empty.
                return ((this.Metadata.Count == 0) && (this.ID == string.Empty) && (this.Payload == null));
            }
        }

        public Dictionary<string, string> Metadata
        {
            get
            {
                return metaData;
            }

            set
            {
                // Null or empty input leaves the current entries untouched.
                if ((value != null) && (value.Count > 0))
                {
                    foreach (string key in value.Keys)
                    {
                        if (!metaData.ContainsKey(key))
                        {
                            metaData.Add(key, value[key]);
                        }
                        else if (key != "filename" && key != "mimetype")
                        {
                            // Existing keys are overwritten, except that "filename" and "mimetype"
                            // keep their current values: with "a.txt" stored, an incoming filename
                            // "b.txt" is ignored.
                            metaData.Remove(key);
                            metaData.Add(key, value[key]);
                        }
                    }
                }
            }
        }
    }
}
