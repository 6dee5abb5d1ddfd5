using System.IO;
using System.Xml.Serialization;
using acad_mivovo.Localizations;
using System;

namespace acad_mivovo
{
    /// <summary>
    /// Serializace a deserializace nastavení internetového proxy serveru a nastavení
    /// </summary>
    public class XmlParser
    {
        /// <summary>
        /// Serializace třídy do xml pro uložení
        /// </summary>
        /// <typeparam name="T">serializovaný datový typ</typeparam>
        /// <param name="obj">serializovaná instance třídy</param>
        /// <param name="file">cesta k xml souboru pro uložení xml</param>
        public static void SerializeElement<T>(T obj, string file)
        {
            // Any failure, including an unwritable path, reaches the caller as a plain Exception
            // carrying only the message.
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                // StreamWriter replaces an existing file, so a save always overwrites the previous
                // settings.
                using (StreamWriter writer = new StreamWriter(file))
                {
                    serializer.Serialize(writer, obj);
                }
            }
            catch(Exception ex)
            {
                // Only the message is kept; the original exception type and stack trace are lost
                // to callers.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Deserializace xml do třídy.
        /// </summary>
        /// <typeparam name="T">deserializovaný datový typ</typeparam>
        /// <param name="file">cesta k xml souboru pro načtení</param>
        public static T DeserializeElement<T>(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    using (StreamReader reader = new StreamReader(file))
                    {
                        // Returning inside the using block still disposes the reader before the
                        // value reaches the caller.
                        return (T)serializer.Deserialize(reader);
                    }
                }

                // A missing file is reported through the same wrapper below, so callers see a
                // plain Exception with the formatted message.
                throw new FileNotFoundException(String.Format(Strings.ErrFileNameNotFound, file));
            }
            catch(Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
}
