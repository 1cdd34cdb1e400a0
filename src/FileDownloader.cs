/*
 * Downloads a file in two steps and reports progress as a lazy sequence of fractions from 0 to 1.
 * First, a form POST sends the file name, the download type and the LauncherForm credentials, and
 * the response body is used as the URL of the actual file. That URL is then requested starting
 * from the byte offset already on disk. Because the method is an iterator, no request is made
 * until the caller starts enumerating, and each chunk is written to disk before its fraction is
 * yielded. The caller must enumerate to the end or dispose the enumerator so the finally block
 * closes the response and the file.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net;

namespace StellarCodexLauncher
{
    public class FileDownloader
    {
        #region Methods

        public static IEnumerable<float> DownloadFile(string url, string filename, EDownloadType downloadType, string sDestinationPath, SpeedMessager messager)
        {
            float percentage = 0f;
            long totalToRead = 0;
            int _bufferSize = 1024;
            // The buffer ends up 1024 * 1000 = 1,024,000 bytes per read.
            _bufferSize *= 1000;
            long existLen = 0;
            FileStream saveFileStream = null;
            HttpWebRequest httpReq = null;
            HttpWebResponse httpRes = null;
            String pms = null;
            byte[] dataArray = null;
            string response = null;
            HttpWebRequest req = null;
            HttpWebResponse res = null;
            Stream stream = null;
            bool isComplete = false;

            if (System.IO.File.Exists(sDestinationPath))
            {
                // The length of a partial file becomes the resume offset. With no file it stays 0,
                // which causes a fresh download.
                existLen = new System.IO.FileInfo(sDestinationPath).Length;
            }

            httpReq = (HttpWebRequest)HttpWebRequest.Create(url);

            // Create POST data and convert it to a byte array.
            pms = "file=" + WebUtility.UrlEncode(filename);
            pms += "&downloadtype=" + WebUtility.UrlEncode(downloadType.ToString().ToLower());
            pms += "&user=" + WebUtility.UrlEncode(LauncherForm.email);
            pms += "&password=" + WebUtility.UrlEncode(LauncherForm.password);
            dataArray = Encoding.ASCII.GetBytes(pms);

            httpReq.Method = "POST";
            httpReq.ContentType = "application/x-www-form-urlencoded";
            httpReq.ContentLength = dataArray.Length;

            // Add the post data to the web request.
            using (Stream writeStream = httpReq.GetRequestStream())
            {
                writeStream.Write(dataArray, 0, dataArray.Length);
            }

            // Open subsequest response and read response content
            httpRes = (HttpWebResponse)httpReq.GetResponse();
            response = string.Empty;
            using (var streamReader = new StreamReader(httpRes.GetResponseStream()))
            {
                response = streamReader.ReadToEnd();
            }
            res = null;
            stream = null;
            
            // The whole first response body is taken as the download URL, so it must be a bare
            // absolute URL with no surrounding text.
            req = (HttpWebRequest)HttpWebRequest.Create(response);
            req.ContentType = "application/x-www-form-urlencoded";
            // Asks for bytes from existLen to the end. With 400 bytes on disk, the server is asked
            // for byte 400 onward.
            req.AddRange(existLen);

            // If existing file is greater than 0 only resume from where file was left. Otherwise download new file.
            try
            {
                res = (HttpWebResponse)req.GetResponse();
                stream = res.GetResponseStream();
            }
            catch
            {
                HttpWebResponse checkRes = null;

                // A failed range request is treated as a possibly finished file. A plain request's
                // ContentLength is compared with the local length, and only an exact match stops
                // the exception from being rethrown.
                HttpWebRequest checkReq = (HttpWebRequest)HttpWebRequest.Create(response);
                checkRes = (HttpWebResponse)checkReq.GetResponse();
                if (existLen == checkRes.ContentLength)
                {
                    // File is complete do not need to download more.
                    isComplete = true;
                }
                checkRes.Close();
                if (!isComplete)
                    throw;

                checkReq = null;
                checkRes = null;
            }

            // Check file transfert status
            if (existLen > 0)
                saveFileStream = new FileStream(sDestinationPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            else
                saveFileStream = new FileStream(sDestinationPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

            // This check comes after the file is opened, so a complete file is opened in Append
            // mode and closed with nothing written, leaving its data intact.
            if (isComplete)
            {
                // File already exists and is complete
                // Close File and return 100%
                saveFileStream.Close();
                yield return 1f;
                yield break;
            }

            // For a range response, ContentLength is the remaining byte count, so existLen +
            // totalToRead is the full file size.
            totalToRead = res.ContentLength;

            try
            {
                // Stream Reads the files through buffer
                byte[] dataBuffer = new byte[_bufferSize];
                // Starting at existLen makes progress count the bytes already on disk.
                long totalRead = existLen;
                int byteSize;

                // Loop to store Downloaded Data in Stream.
                // byteSize tells the number of bytes read out of the stream
                // Condition breaks when value is 0 i.e end of stream
                while (LauncherForm.IsOnline && LauncherForm.user != null && (byteSize = stream.Read(dataBuffer, 0, dataBuffer.Length)) > 0)
                {
                    // Calculates percentage of Downloaded File
                    totalRead = totalRead + byteSize;

                    try
                    {
                        // For example, with 400 bytes on disk and 600 remaining, a 300-byte read
                        // makes totalRead 700, giving 0.7.
                        percentage = (float)totalRead / (existLen + totalToRead);
                    }
                    catch (NotSupportedException e)
                    {
                        Console.Write(e.Message);
                    }

                    // Writes the Stream which is Downloaded to temporary file
                    saveFileStream.Write(dataBuffer, 0, byteSize);

                    yield return percentage;

                    // This runs only when the caller asks for the next value, so the messager
                    // updates one step after each yield. If the caller stops after the final
                    // yield, the last update is never made.
                    messager.UpdateTransfer(totalRead, existLen + totalToRead);
                }

                dataBuffer = null;
            }
            finally
            {
                // Close everything
                res.Close();
                // The finally block runs on a normal end, on an early break by the caller, or when
                // the enumerator is disposed.
                saveFileStream.Close();
            }
        }
        #endregion

    }
}
