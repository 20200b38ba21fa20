using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;
using static PosServer.Tests.Server;

namespace PosServer.Tests
{
    /// <summary>
    /// Uploads with Program's upload hooks, their results, and reading stored files back.
    /// </summary>
    public class FileTests
    {
        static int root = Random.Shared.Next(1000, int.MaxValue);

        /// <summary>
        /// Uploads a file of tests/data and answers what the upload wrote to its log.
        /// </summary>
        static string Upload(string file, int hook, params (string Name, string Value)[] fields)
        {
            int key = ++root;
            var form = new MultipartFormDataContent
            {
                { new ByteArrayContent(File.ReadAllBytes(Path.Combine(Server.Root, "tests", "data", file))), "file", file },
                { new StringContent(key.ToString()), "fileRootPath" },
                { new StringContent(hook.ToString()), "execAfterUpload" },
                { new StringContent("c" + hook), "cardType" }
            };
            foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
            Send(HttpMethod.Post, "uploadfile", form);
            string log = Ask<string>("uploadresult", key);
            Assert.Equal("", Ask<string>("uploadresult", key));
            return log;
        }

        [Fact]
        public void UploadedImageIsRetrievedAndDownloaded()
        {
            string id = Upload("img.png", 1, ("saveFolder", "docs"), ("database", "calvanor"), ("imageTable", "images"));
            string base64 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Server.Root, "tests", "data", "img.png")));
            object Body(string imageId) => new { SaveFolder = "docs", Database = "calvanor", ImageTable = "images", ImageId = uint.Parse(imageId) };
            Assert.Equal(base64, Ask<string>("retrievefile", Body(id)));
            Assert.Equal(new[] { "2", "3", base64 }, Ask<string[]>("downloadfile", Body(id)));
            Assert.Null(Ask<string[]>("downloadfile", Body("999999")));
        }

        [Fact]
        public void DownDataAnswersTheTextAndRefusesAnEmptyFile()
        {
            Assert.Equal("sales", Upload("text.txt", 2).Trim());
            Assert.StartsWith("Error: 数据文件为空", Upload("empty.csv", 2));
        }

        [Fact]
        public void ImportSalesInsertsThenUpdatesByImageId()
        {
            var columns = new[] { ("image_id", "Image"), ("data_type", "Kind"), ("machine_id", "Machine"), ("pos_id", "Pos") };
            Exec("delete from im_pos_sales where image_id like 'IMG-%'");
            Assert.Equal("", Upload("sales.xlsx", 10, columns));
            Exec("update im_pos_sales set data_type = 'old' where image_id = 'IMG-A'");
            Upload("sales.xlsx", 10, columns);
            Assert.Equal("IMG-A sale 3 P1,IMG-B refund 4 P2", Scalar("select group_concat(image_id, ' ', data_type, ' ', machine_id, ' ', pos_id order by image_id) from im_pos_sales where image_id like 'IMG-%'"));
            Assert.StartsWith("Error: 数据文件内容为空", Upload("empty.csv", 10));
        }
    }
}
