/*
 * Converts a Configuration to and from XML with one XmlSerializer built per instance, working on
 * strings, byte arrays or files. The byte forms wrap the string forms with UTF-8, so
 * decode(byte[]) and encodeBytes behave like decode(string) and encode.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;


namespace Bravilio.ixreRio.SystemAgent {
    public class ConfigurationUtility {

        private readonly XmlSerializer serializer = new XmlSerializer(typeof(Configuration));

        public Configuration decode(byte[] config) {
            return decode(System.Text.Encoding.UTF8.GetString(config));
        }

        public Configuration decode(string config) {
            return (Configuration)this.serializer.Deserialize(new StringReader(config));
        }


        /// <summary>
        /// The stream goes straight to the serializer, so the file's own encoding markers decide
        /// how it is read; decode(byte[]) instead always reads UTF-8.
        /// </summary>
        public Configuration decodeFile(String configFile) {
            using (Stream stream = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.Read)) {

                return (Configuration)this.serializer.Deserialize(stream);

            }
        }


        public string  encode(Configuration config) {
             StringWriter sw = new StringWriter();
 
             this.serializer.Serialize(sw, config); 
             return sw.GetStringBuilder().ToString();
        }

        public byte [] encodeBytes(Configuration config) {
 
            return System.Text.Encoding.UTF8.GetBytes(this.encode(config));

        }

 

        public void encodeFile(Configuration config, String configFile) {

             // FileMode.Create replaces any existing file, and FileShare.None stops others from
             // opening it until the write ends.
             using (Stream stream = new FileStream(configFile, FileMode.Create, FileAccess.Write, FileShare.None)) {

                  this.serializer.Serialize(stream, config);

             }

        }

    }

}
