/*
 * Moves binary payloads over HTTP, creating a new HttpClient for each call. One method posts a
 * local file's bytes as application/octet-stream and returns the response body. The other
 * downloads a URL into a fixed zip file under the local application data folder and returns its
 * path. Both catch every exception, print its message to the console and signal failure through
 * the returned string instead of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace FMUSockComm
{
internal class HTTPSocketUtil
{
    /// <summary>
    /// Returns "file not found" when the path is missing and "" on any exception, including a
    /// non-success status raised by EnsureSuccessStatusCode. Otherwise it returns the response
    /// body.
    /// </summary>
    public static async System.Threading.Tasks.Task<string> SendHTTPBinaryData(string url,string binFilePath)
    {
        string response_msg = "";
        try
        {
            if (File.Exists(binFilePath))
            {
                using (var client = new HttpClient())
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url);

                    using (FileStream fs = new FileStream(binFilePath, FileMode.Open, FileAccess.Read))
                    {
                        // The file is read fully into memory, so its size must fit in an int-sized
                        // array. Reads go on until the whole file or its end is read.
                        byte[] fb = new byte[fs.Length];
                        int read = 0, count;
                        while (read < fb.Length && (count = await fs.ReadAsync(fb, read, fb.Length - read)) > 0)
                        {
                            read += count;
                        }
                        // Only the bytes actually read are sent, so if the file shrinks during
                        // reading, the request carries just what was read.
                        req.Content = new ByteArrayContent(fb, 0, read);

                        req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");

                        using (var response = await client.SendAsync(req).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            response_msg = await response.Content.ReadAsStringAsync();
                        }
                    }
                }
            }
            else
            {
                response_msg = "file not found";
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
        return response_msg;
    }

    /// <summary>
    /// Any earlier copy at the fixed path is deleted first. The path is returned on success and an
    /// empty string on any exception, so callers test for "".
    /// </summary>
    public static async System.Threading.Tasks.Task<string> GetHTTPBinaryData(string url)
    {
        string saveFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "talrira_low_vcc_bundle.zip");
        try
        {
            if (File.Exists(saveFilePath))
            {
                File.Delete(saveFilePath);
            }
            using (var client = new HttpClient())
            {
                using (FileStream fs = new FileStream(saveFilePath, FileMode.Create))
                {
                    using (var response = await client.GetAsync(url).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        // The whole response is buffered in memory before it is written to the
                        // file.
                        byte[] b = await response.Content.ReadAsByteArrayAsync();
                        await fs.WriteAsync(b, 0, b.Length);
                        await fs.FlushAsync();
                        fs.Close();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            saveFilePath = "";
        }
        return saveFilePath;
    }


}
}
