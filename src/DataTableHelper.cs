using System;
using System.Text;
using System.Data;
using System.Xml;
using System.IO;

namespace com.alrato.zalrilor.FrameWork
{
    public class DataTableHelper
    {
        /// <summary>
        /// Serializes the table with WriteXml into a UTF-16 memory stream and returns it as a
        /// trimmed string. A null table gives "".
        /// </summary>
        public static string CDataToXml(DataTable dt)
        {
            if (dt == null)
                return "";

            MemoryStream ms = null;
            XmlTextWriter xmltw = null;
            try
            {
                ms = new MemoryStream();
                xmltw = new XmlTextWriter(ms, Encoding.Unicode);
                dt.WriteXml(xmltw);
                // The whole buffer is read back from position 0. The cast to int limits this to
                // tables under 2 GB of XML.
                int count = (int)ms.Length;
                byte[] temp = new byte[count];
                ms.Seek(0, SeekOrigin.Begin);
                ms.Read(temp, 0, count);
                // Must decode with the same UTF-16 encoding the writer used; the byte-order mark
                // that the writer puts first is not white space to Trim, so it is trimmed by name.
                UnicodeEncoding ucode = new UnicodeEncoding();
                return ucode.GetString(temp).Trim().Trim('\uFEFF');
            }
            finally
            {
                if (xmltw != null)
                {
                    xmltw.Close();
                    ms.Close();
                    ms.Dispose();
                }
            }
        }
    }
}
