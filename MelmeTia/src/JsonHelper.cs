/*
 * Saves objects as indented JSON and loads them back from files in a Configurations folder under
 * the working directory. Saving and loading build the file name by the same rule.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace MelmeTia
{
    public class JsonHelper
    {
        /// <summary>
        /// This is computed once, when the type is first used, so a later change of the current
        /// directory does not move the folder.
        /// </summary>
        static readonly String catlogPath = Path.Combine(Environment.CurrentDirectory, "Configurations");

        public static void SerializeToJson<T>(T dic, String filename="", params JsonConverter[] converters)
        {
            if (dic == null) return;
            String json = JsonConvert.SerializeObject(dic,  Formatting.Indented,converters);

            if (!Directory.Exists(catlogPath))
                Directory.CreateDirectory(catlogPath);
            // The pattern accepts 1 to 20 letters, digits, underscores, apostrophes or spaces
            // followed by ".json". A name without the extension, such as "settings", becomes
            // "settings.json".
            String pattern = @"^[A-Z0-9a-z_' ]{1,20}\.json$";
            if (!Regex.IsMatch(filename,pattern))//filename沒有正確副檔名
            {
                filename = filename + ".json";
            }

            String saveFileName = Regex.Match(filename, pattern).Value;
            String fullFilename = Path.Combine(catlogPath, saveFileName);

            // An IOException, such as another process holding the file, is retried every 100 ms
            // with no limit. Other exceptions propagate, and StreamWriter replaces any existing
            // content.
            while (true)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(fullFilename))
                    {
                        sw.Write(json);
                    }
                }
                catch (IOException) { Thread.Sleep(100); continue; }
                break;
            }
        }

        
        public static T DeserializeFromJson<T>(String filename="")
        {
            String pattern = @"^[A-Z0-9a-z_' ]{1,20}\.json$";
          

            if (!Regex.IsMatch(filename, pattern))//filename沒有正確副檔名
            {
                filename += ".json";
            }

            String fileName = Regex.Match(filename, pattern).Value;

            if (!Directory.Exists(catlogPath))
                Directory.CreateDirectory(catlogPath);

            String fullFilename = Path.Combine(catlogPath, fileName);
            if (!File.Exists(fullFilename))
                throw new FileNotFoundException(filename);
            using (StreamReader sr = new StreamReader(fullFilename))
            {
                // Blocks until the asynchronous read has brought the whole file into memory.
                return JsonConvert.DeserializeObject<T>(sr.ReadToEndAsync().Result);
            }
        }
    }
}
