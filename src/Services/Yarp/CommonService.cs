/*
 * Saves a single server id to serverId.txt in the working directory and reads it back. Saving runs
 * on a thread-pool task, so a load right after a save may still see the earlier contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GalroBex.Services.Yarp
{
    public class CommonService
    {
        /// <summary>
        /// Fire-and-forget write. The file is overwritten, so the loader reads back the id saved
        /// last.
        /// </summary>
        public static void SaveServerIdToTextFile(string serverId)
        {
            Task.Run(() =>
            {
                string filePath = "serverId.txt";

                // Metin dosyasına yazma işlemi
                try
                {
                    // Passing false as the append flag truncates the file first. Any I/O error is
                    // swallowed, so the caller never learns of a failed write.
                    using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
                    {
                        writer.WriteLine(serverId);
                    }
                }
                catch (Exception ex)
                {
                }
            });
        }

        public static string LoadServerIdFromTextFile()
        {
            string filePath = "serverId.txt";

            try
            {
                if (File.Exists(filePath))
                {
                    // Metin dosyasını okuma işlemi
                    string[] lines = File.ReadAllLines(filePath);
                    // Only the first line counts. An empty file gives null here, while a missing
                    // file or a read error gives an empty string below.
                    var sid = lines.FirstOrDefault();

                    return sid;
                }
            }
            catch (Exception ex)
            {
            }

            return "";
        }
    }
}
