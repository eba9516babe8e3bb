/*
 * Collects static helpers: Win32 and accessibility calls that find a running Excel instance and a
 * worksheet by name, marshalling between structs and byte arrays, string and unit conversions,
 * blocking HTTP calls and image letterboxing. FindExcelWorksheet enumerates child windows through
 * EnumChildProc, then gets an Excel window object from AccessibleObjectFromWindow. Every HTTP
 * wrapper goes through HttpRequest, and the typed ones pair it with ByteArrayToStructure or
 * StructureToByteArray, so a body is treated as the raw memory image of T. No state is shared
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using static Norvavan.Helper;
using Excel = Microsoft.Office.Interop.Excel;

namespace Norvavan
{
    /// <summary>
    /// source adapted from: https://social.msdn.microsoft.com/Forums/office/en-US/181587f9-da7c-44ac-9aab-bfa69ca82a1c/how-to-retrieve-app-from-excelobjtype?forum=exceldev
    /// </summary>
    static class Helper
    {
        /// <summary>
        /// Returns an Excel window object for a child window handle; a negative result means
        /// failure, which FindExcelWorksheet tests with res &gt;= 0.
        /// </summary>
        [DllImport("Oleacc.dll")]
        public static extern int AccessibleObjectFromWindow(int hwnd, uint dwObjectID, byte[] riid, ref Excel.Window ptr);

        /// <summary>
        /// Enumeration stops as soon as the callback returns false; lParam is passed by reference
        /// so EnumChildProc can hand the matched handle back.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern bool EnumChildWindows(int hWndParent, EnumChildCallback lpEnumFunc, ref int lParam);

        [DllImport("User32.dll")]
        public static extern Int32 GetClassName(int hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);

        [DllImport("User32.dll")]
        public static extern int SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// The ref int carries the found child handle back to the caller of EnumChildWindows.
        /// </summary>
        public delegate bool EnumChildCallback(int hwnd, ref int lParam);

        /// <summary>
        /// Stops at the first child whose window class is exactly "EXCEL7" and stores its handle in
        /// lParam; if no child matches, lParam keeps its starting value, which is 0 in
        /// FindExcelWorksheet.
        /// </summary>
        public static bool EnumChildProc(int hwndChild, ref int lParam)
        {
            StringBuilder buf = new StringBuilder(128);
            GetClassName(hwndChild, buf, 128);
            if (buf.ToString() == "EXCEL7")
            {
                lParam = hwndChild;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the first Marshal.SizeOf(T) bytes of the buffer as T and ignores the rest, e.g. a
        /// 10-byte buffer for an 8-byte struct uses bytes 0 to 7. The array is pinned so the GC
        /// cannot move it while PtrToStructure reads its address, and the pin is released in
        /// finally even if marshalling throws.
        /// </summary>
        public static T ByteArrayToStructure<T>(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));

            int size = Marshal.SizeOf(typeof(T));
            if (bytes.Length < size)
                throw new ArgumentException($"Buffer of {bytes.Length} bytes is too short for {typeof(T).Name} ({size} bytes).", nameof(bytes));

            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// A byte[] argument is returned as the same array without marshalling, which lets the
        /// HttpPost&lt;T&gt; overload post raw bytes. Otherwise the struct is marshalled into
        /// unmanaged memory and copied out; DestroyStructure releases memory the marshaller
        /// allocated for fields such as strings before the block is freed.
        /// </summary>
        public static byte[] StructureToByteArray<T>(T structure)
        {
            if (structure is byte[])
                return structure as byte[];

            int rsize = Marshal.SizeOf<T>(structure);
            byte[] rdata = new byte[rsize];

            IntPtr buffer = Marshal.AllocHGlobal(rsize);
            Marshal.StructureToPtr<T>(structure, buffer, false);
            Marshal.Copy(buffer, rdata, 0, rsize);
            Marshal.DestroyStructure(buffer, typeof(T));
            Marshal.FreeHGlobal(buffer);
            return rdata;
        }

        /// <summary>
        /// Same marshalling as StructureToByteArray, but each byte is widened to one char, e.g.
        /// 0x41 becomes 'A'; no text decoding is applied.
        /// </summary>
        public static char[] StructureToCharArray<T>(T structure)
        {
            int rsize = Marshal.SizeOf<T>(structure);
            byte[] rdata = new byte[rsize];

            IntPtr buffer = Marshal.AllocHGlobal(rsize);
            Marshal.StructureToPtr<T>(structure, buffer, false);
            Marshal.Copy(buffer, rdata, 0, rsize);
            Marshal.DestroyStructure(buffer, typeof(T));
            Marshal.FreeHGlobal(buffer);
            return Array.ConvertAll(rdata, b => (char)b);
        }

        /// <summary>
        /// Copies through the marshalled byte form, so destination receives only what marshalling
        /// preserves; source is not modified.
        /// </summary>
        public static void Copy<T>(ref T source, ref T destination)
        {
            destination = ByteArrayToStructure<T>(StructureToByteArray<T>(source));
        }

        /// <summary>
        /// Null, empty or unparsable text returns defaultValue, e.g. "12x".ToInt(7) gives 7.
        /// </summary>
        public static int ToInt(this String value, int defaultValue = 0)
        {
            if (int.TryParse(value, out var rval))
                return rval;

            return defaultValue;
        }

        /// <summary>
        /// Parsing follows the current culture, and a failed parse leaves 0. The result is rounded
        /// to 4 decimals, e.g. "1.234567" gives 1.2346 where '.' is the decimal separator.
        /// </summary>
        public static float ToFloat(this String value)
        {
            float.TryParse(value, out var rval);
            return (float)Math.Round(rval, 4);
        }

        /// <summary>
        /// Null becomes an empty string; otherwise at most length characters are kept, e.g.
        /// "abcdef".MaxLen(3) is "abc". A negative length reaches Substring, which throws.
        /// </summary>
        public static String MaxLen(this String value, int length)
        {
            if (value == null)
                return String.Empty;
            if (value.Length < length)
                return value;
            else
                return value.Substring(0, length);
        }

        /// <summary>
        /// One pound is 0.453592 kg, so 10 kg gives about 22.05 lb.
        /// </summary>
        public static float Kgs2Lbs(float value)
        {
            return value / 0.453592f;
        }

        /// <summary>
        /// With density in kg per cubic metre, density/1000 is kg per litre: 850 kg at density 850
        /// gives 1000 litres. A density of 0 gives infinity.
        /// </summary>
        public static float Kgs2Ltrs(float value, float density)
        {
            return value / (density / 1000);
        }

        /// <summary>
        /// 100 gives 212, and -40 gives -40.
        /// </summary>
        public static float C2F(float value)
        {
            return (value * 9 / 5) + 32;
        }

        /// <summary>
        /// Returns the Application and the first worksheet whose name matches exactly, scanning
        /// processes, workbooks and sheets in enumeration order, or (null, null) if none matches.
        /// </summary>
        public static (Excel.Application xl, Excel.Worksheet ws) FindExcelWorksheet(string sheetName)
        {
            List<Process> excelProcessList = new List<Process>();
            excelProcessList.AddRange(Process.GetProcessesByName("excel"));
            foreach (Process proc in excelProcessList)
            {
                // A process with no main window has handle 0 and is skipped.
                if ((int)proc.MainWindowHandle > 0)
                {
                    int hWnd = 0;
                    EnumChildCallback cc = new EnumChildCallback(EnumChildProc);

                    // hWnd stays 0 unless EnumChildProc finds an "EXCEL7" child.
                    EnumChildWindows((int)proc.MainWindowHandle, cc, ref hWnd);

                    if (hWnd > 0)
                    {
                        Guid IID_IDispatch = new Guid("{00020400-0000-0000-C000-000000000046}");
                        Excel.Window excel = null;

                        // Asks for the IDispatch interface of that window, received as
                        // Excel.Window; its Application property reaches the owning instance.
                        int res = AccessibleObjectFromWindow(hWnd, 0xFFFFFFF0, IID_IDispatch.ToByteArray(), ref excel);

                        if (res >= 0)
                        {
                            foreach (Excel.Workbook wbk in excel.Application.Workbooks)
                            {
                                foreach (Excel.Worksheet sh in wbk.Worksheets)
                                {
                                    if (sh.Name == sheetName)
                                    {
                                        return (excel.Application, sh);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return (null, null);
        }

        /// <summary>
        /// Sends a blocking request and buffers the whole body. The timeout in milliseconds applies
        /// to both the connection and reads or writes. On a WebException that carries a response,
        /// the status code and the UTF-8 bytes of its status description replace the body; with no
        /// response, such as a timeout, it returns Gone and null. Other exceptions propagate.
        /// </summary>
        public static (HttpStatusCode status, byte[] result) HttpRequest(string url, HttpMethod method, byte[] postBuffer = null, int timeout = 5000, string filename = "")
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method.Method;
            request.ReadWriteTimeout = timeout;
            request.Timeout = timeout;
            // The connection is closed after each request.
            request.KeepAlive = false;
            request.ProtocolVersion = HttpVersion.Version11;

            try
            {
                var buffer = new byte[32768];

                // Only POST writes a body, and postBuffer must then be non-null because its Length
                // is read.
                if (method == HttpMethod.Post)
                {
                    request.ContentLength = postBuffer.Length;

                    if (!string.IsNullOrWhiteSpace(filename))
                    {
                        // An optional file name is sent as a custom "Filename" header.
                        request.Headers.Add("Filename", filename);
                    }

                    using (var rq = request.GetRequestStream())
                    {
                        using (var bw = new BinaryWriter(rq))
                        {
                            bw.Write(postBuffer);
                        }
                    }
                }

                var response = request.GetResponse();
                using (var rs = response.GetResponseStream())
                {
                    using (var ms = new MemoryStream())
                    {
                        using (var br = new BinaryReader(rs))
                        {
                            var read = 0;
                            // Copies the body in 32 KB chunks until Read returns 0 at end of
                            // stream, then returns all accumulated bytes with the status.
                            while (true)
                            {
                                read = br.Read(buffer, 0, buffer.Length);
                                if (read <= 0)
                                {
                                    return (((HttpWebResponse)response).StatusCode, ms.ToArray());
                                }

                                ms.Write(buffer, 0, read);
                            }
                        }
                    }
                }
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    // The error response is disposed once its status has been read.
                    using (e.Response)
                    {
                        return (((HttpWebResponse)e.Response).StatusCode, Encoding.UTF8.GetBytes(((HttpWebResponse)e.Response).StatusDescription));
                    }
                }
                return (HttpStatusCode.Gone, null);
            }
        }

        /// <summary>
        /// Decodes the body as UTF-8 only on 200 OK; any other status, including error descriptions
        /// from HttpRequest, yields null.
        /// </summary>
        public static (HttpStatusCode status, string result) HttpGetString(string url)
        {
            var (status, buffer) = HttpRequest(url, HttpMethod.Get);
            if (status == HttpStatusCode.OK)
            {
                return (status, Encoding.UTF8.GetString(buffer));
            }
            else
                return (status, null);
        }

        public static (HttpStatusCode Status, byte[] Data) HttpGet(string url)
        {
            var (status, buffer) = HttpRequest(url, HttpMethod.Get);
            if (status == HttpStatusCode.OK)
            {
                return (status, buffer);
            }
            else
                return (status, null);
        }

        /// <summary>
        /// Only an OK body is converted, and it must hold at least Marshal.SizeOf(T) bytes or
        /// ByteArrayToStructure throws; other statuses give default(T).
        /// </summary>
        public static (HttpStatusCode status, T result) HttpGet<T>(string url)
        {
            var (status, buffer) = HttpRequest(url, HttpMethod.Get);
            if (status == HttpStatusCode.OK)
            {
                return (status, ByteArrayToStructure<T>(buffer));
            }
            else
                return (status, default(T));
        }

        /// <summary>
        /// Posts raw bytes with the 5000 ms default timeout and reads an OK body as T.
        /// </summary>
        public static (HttpStatusCode status, T result) HttpPost<T>(string url, byte[] postBuffer, string filename = null)
        {
            var (status, buffer) = HttpRequest(url, HttpMethod.Post, postBuffer, filename: filename);
            if (status == HttpStatusCode.OK)
            {
                return (status, ByteArrayToStructure<T>(buffer));
            }
            else
                return (status, default(T));
        }

        /// <summary>
        /// Marshals postObject to bytes and posts them with a 30000 ms timeout, returning the raw
        /// body only on OK.
        /// </summary>
        public static (HttpStatusCode HttpStatusCode, byte[] Response) HttpPost<T>(string url, T postObject, string filename = null)
        {
            var postBuffer = StructureToByteArray<T>(postObject);
            var (status, buffer) = HttpRequest(url, HttpMethod.Post, postBuffer, 30000, filename);

            if (status == HttpStatusCode.OK)
            {
                return (status, buffer);
            }
            else
                return (status, null);
        }

        /// <summary>
        /// Fits the image inside maxWidth by maxHeight while keeping its aspect ratio, centred on a
        /// new black canvas of exactly that size. Example: 400×200 into 100×100 gives ratio 0.25,
        /// so a 100×50 image is drawn at x 0, y 25. The input image is not disposed.
        /// </summary>
        public static Image ScaleImage(Image image, int maxWidth, int maxHeight)
        {
            var ratioX = (double)maxWidth / image.Width;
            var ratioY = (double)maxHeight / image.Height;
            var ratio = Math.Min(ratioX, ratioY);

            // The casts truncate, which can leave a one-pixel black edge.
            var newWidth = (int)(image.Width * ratio);
            var newHeight = (int)(image.Height * ratio);

            var newImage = new Bitmap(maxWidth, maxHeight);
            using (var graphics = Graphics.FromImage(newImage))
            {
                graphics.Clear(Color.Black);
                var x = (maxWidth - newWidth) / 2;
                var y = (maxHeight - newHeight) / 2;
                graphics.DrawImage(image, x, y, newWidth, newHeight);
            }

            return newImage;
        }
    }
}
