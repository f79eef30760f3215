/*
 * Small helpers that read or write all of a stream's text, bytes or lines at once, with UTF-8
 * overloads that forward to the encoding versions. The text and line methods wrap the stream in a
 * StreamReader or StreamWriter and dispose it, which also closes the caller's stream. The byte
 * methods leave the stream open.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace Seltezo.VirtualFilesystem
{
    public static class StreamHelper
    {
        public static string ReadAllText(Stream strm, Encoding enc)
        {
            using (StreamReader reader = new StreamReader(strm, enc))
            {
                return reader.ReadToEnd();
            }
        }
        public static string ReadAllText(Stream strm)
        {
            return ReadAllText(strm, Encoding.UTF8);
        }

        /// <summary>
        /// Copies from the stream's current position to its end, so a stream that was already
        /// partly read gives only the remaining bytes.
        /// </summary>
        public static byte[] ReadAllBytes(Stream strm)
        {
            var m = new MemoryStream();
            strm.CopyTo(m);
            return m.ToArray();
        }
        /// <summary>
        /// Closing strm is left to the caller.
        /// </summary>
        public static void WriteAllBytes(Stream strm, byte[] data)
        {
            using(MemoryStream memstream = new MemoryStream(data))
            {
                memstream.CopyTo(strm);
            }
        }
        
        public static void WriteAllText(Stream strm, string text, Encoding enc)
        {
            // Disposing the writer flushes its buffer into strm; without that step, buffered text
            // would not reach the stream.
            using (StreamWriter reader = new StreamWriter(strm, enc))
            {
                reader.Write(text);
            }
        }
        public static void WriteAllText(Stream strm, string text)
        {
            WriteAllText(strm, text, Encoding.UTF8);
        }
        /// <summary>
        /// splits stream into lines
        /// </summary>
        /// <param name="strm">stream to open when reading the lines</param>
        public static string[] ReadAllLines(Stream strm, Encoding enc)
        {
            List<string> lines = new List<string>();
            using (StreamReader linereader = new StreamReader(strm, enc))
            {
                string line;
                // ReadLine splits on \n, \r or \r\n and drops the terminator, so a final line
                // break adds no empty last entry.
                while ((line = linereader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }
            return lines.ToArray();
        }
        public static string[] ReadAllLines(Stream strm)
        {
            return ReadAllLines(strm, Encoding.UTF8);
        }
        /// <summary>
        /// Write a string where each element in the input is a line.
        /// </summary>
        /// <param name="strm">The stream to write line pipes to</param>
        /// <param name="lines">The enumerable to use as lines</param>
        public static void WriteAllLines(Stream strm, IEnumerable<string> lines, Encoding enc)
        {
            using (StreamWriter linewriter = new StreamWriter(strm, enc))
            {
                foreach(var line in lines)
                {
                    linewriter.WriteLine(line);
                }
            }
        }
        public static void WriteAllLines(Stream strm, IEnumerable<string> lines)
        {
            WriteAllLines(strm, lines, Encoding.UTF8);
        }
    }
}
