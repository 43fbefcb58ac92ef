using System;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace Melleno
{
    /// <summary>
    /// CInitFilePramクラス
    /// </summary>
    class CInitFilePram
    {
        /// <summary>
        /// 読み込んだ値
        /// </summary>
        internal class rettype
        {
            /// <summary>
            /// retvalue
            /// </summary>
            public string retvalue;
            /// <summary>
            /// ToDouble
            /// </summary>
            /// <returns>値</returns>
            public double ToDouble()
            {
                // A missing key or a non-numeric value gives NaN, so callers must test with
                // double.IsNaN.
                if (this.retvalue == null) { return double.NaN; }

                try
                {
                    System.Convert.ToDouble(this.retvalue);
                }
                catch
                {

                    return double.NaN;
                }
                // The value is parsed with the current culture, so the decimal separator depends
                // on system settings.
                return System.Convert.ToDouble(this.retvalue);
            }
            /// <summary>
            /// ToStringメソッド
            /// </summary>
            /// <returns>値</returns>
            public new string ToString()
            {
                if (this.retvalue == null) { return string.Empty; }
                return this.retvalue;

            }

            /// <summary>
            /// ToIntメソッド
            /// </summary>
            /// <returns>値</returns>
            public int ToInt()
            {
                // int.MinValue signals that the key is missing or the value is invalid. A real
                // stored value equal to int.MinValue cannot be told apart from that.
                if (this.retvalue == null) { return int.MinValue; }

                try
                {
                    System.Convert.ToInt32(this.retvalue);
                }
                catch
                {

                    return int.MinValue;
                }
                return System.Convert.ToInt32(this.retvalue);
            }

        }

        /// <summary>
        /// This holds the path set by SetInitFileName. GetParam before that call passes null to
        /// StreamReader.
        /// </summary>
        private static string fname;
        /// <summary>
        /// SetInitFileNameメソッド
        /// </summary>
        /// <param name="filename">値</param>
        /// <returns>値</returns>
        public static bool SetInitFileName(string filename)
        {

            if (File.Exists(filename) == false)
            {
                MessageBox.Show("ファイル:" + filename + "が存在しません");
                return false;
            }
            CInitFilePram.fname = filename;
            // The path is stored even when the check fails, so GetParam still reads the file
            // afterward.
            return CInitFilePram.CheckParam();
        }
        private static bool CheckParam()
        {
            bool b = true;
            String[] buff = null;
            try
            {

                using (StreamReader sr = new StreamReader(CInitFilePram.fname, System.Text.Encoding.Default))
                {


                    string values = string.Empty;
                    while ((values = sr.ReadLine()) != null)
                    {
                        if (values.Contains("="))
                        {
                            // Splitting on '=' means a value that contains '=' is truncated at its
                            // first '='.
                            buff = values.Split('=');
                            if (buff.Length != 0)
                            {
                                // Lines whose key starts with ';' are comments. Keys starting with
                                // '$' are strings, and all other values must parse as numbers
                                // before any ';' trailing comment.
                                if (buff[0].StartsWith(";") == false)
                                {
                                    if (buff[0].StartsWith("$"))
                                    {
                                        String[] tmp = buff[1].Split(';');

                                    }
                                    else
                                    {
                                        String[] s = buff[1].Split(';');
                                        double tmp = System.Convert.ToDouble(s[0]);

                                    }

                                }

                            }
                        }

                    }

                }

            }
            catch
            {

                b = false;
                string Top = Path.GetFileName(fname) + "にエラーが見つかりました";
                // If the error happens before any '=' line has been read, buff is still null and
                // no key is named.
                string ErrorM = "キー:" + (buff != null ? buff[0].Trim() : "") + "が異常値をもっています";
                MessageBox.Show(ErrorM, Top);



            }
            return b;
        }

        /// <summary>
        /// GetParamメソッド
        /// </summary>
        /// <param name="KeyName">値</param>
        /// <returns>値</returns>
        public static CInitFilePram.rettype GetParam(string KeyName)
        {

            CInitFilePram.rettype retval = new CInitFilePram.rettype();
            bool findkey = false;

            using (StreamReader sr = new StreamReader(fname, System.Text.Encoding.Default))
            {
                // Keys are matched without regard to case or surrounding spaces.
                string key = KeyName.ToUpper().Trim();

                string values = string.Empty;
                string filekey;

                // The loop does not stop at the first match, so when a key appears more than once
                // the last occurrence wins.
                while ((values = sr.ReadLine()) != null)
                {
                    if (values.Contains("="))
                    {
                        string[] buff = values.Split('=');

                        filekey = buff[0].ToUpper().Trim();
                        if (filekey.Equals(key))
                        {
                            string[] cache = buff[1].Split(';');

                            // Text after ';' is a comment and is dropped. Spaces around the value
                            // are kept.
                            retval.retvalue = cache[0];
                            findkey = true;
                        }

                    }

                }
            }

            if (findkey == false)
            {
                retval.retvalue = null;
            }



            return retval;
        }
    }
}
