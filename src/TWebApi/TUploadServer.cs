using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using MySql.Data.MySqlClient;
using TLibs;

namespace TWebApi
{
    /// <summary>
    /// Where uploaded files are kept: under the setting UploadRoot, a folder for each save folder,
    /// database and image table, each file named by its image row's id.
    /// </summary>
    public static class TUploadServer
    {
        public static string Folder(string saveFolder, string database, string imageTable)
        {
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TApp.Setting("UploadRoot", "App_Data/uploads"));
            return Path.Combine(root, Path.GetFileName(saveFolder ?? string.Empty), Path.GetFileName(database ?? string.Empty), Path.GetFileName(imageTable ?? string.Empty));
        }

        /// <summary>
        /// The stored file of an image row, or of the file name given with no row; empty when the
        /// row or the file is not there.
        /// </summary>
        public static string FilePath(TConnection conn, string saveFolder, string database, string imageTable, uint imageId, string fileName)
        {
            string name = Path.GetFileName(fileName ?? string.Empty);
            if (imageId != 0)
            {
                if (conn.ExecuteScalar("SELECT Id FROM `" + database.Replace("`", "``") + "`.`" + imageTable.Replace("`", "``") + "` WHERE Id = @Id", TSQL.Parameter("@Id", MySqlDbType.UInt32, imageId)) == null)
                    return string.Empty;
                name = imageId.ToString();
            }
            string path = Path.Combine(Folder(saveFolder, database, imageTable), name);
            return name.Length > 0 && File.Exists(path) ? path : string.Empty;
        }

        public static Size DocSize(this byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            using (Image image = Image.FromStream(stream))
                return image.Size;
        }
    }

    /// <summary>
    /// An uploaded file kept as a row of its image table and a file of the upload folder.
    /// </summary>
    public class FileData
    {
        public uint ImageId;

        /// <summary>
        /// Stores the file under the upload's fields saveFolder, database and imageTable.
        /// </summary>
        public static FileData Save(TConnection conn, string file, NameValueCollection data)
        {
            string database = data["database"], imageTable = data["imageTable"];
            long id = 0;
            int rows = 0;
            conn.Execute("INSERT INTO `" + database.Replace("`", "``") + "`.`" + imageTable.Replace("`", "``") + "` (FileName, Size) VALUES (@FileName, @Size)", ref id, ref rows,
                TSQL.Parameter("@FileName", MySqlDbType.VarChar, Path.GetFileName(file)),
                TSQL.Parameter("@Size", MySqlDbType.UInt32, new FileInfo(file).Length));
            string folder = TUploadServer.Folder(data["saveFolder"], database, imageTable);
            Directory.CreateDirectory(folder);
            File.Copy(file, Path.Combine(folder, id.ToString()), true);
            return new FileData { ImageId = (uint)id };
        }
    }
}
