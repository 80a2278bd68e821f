/*
 * Exposes one lazily created shared instance whose Trim method returns the result of Module1.a()
 * as a boolean marshalled to one byte, alongside a private helper that turns a string into bytes
 * with a chosen encoding.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ThumbnailGenerator
{
    public class ThumbnailUtility
    {
        //ファイル読み取りバッファサイズ
        private const int BufferSize = 256;

        private static readonly Encoding UseEncoding = Encoding.Unicode;

        private static ThumbnailUtility instance = null;
        public static ThumbnailUtility Instance
        {
            get
            {
                if (instance == null)
                {
                    // The first read of Instance creates the object, and later reads return that
                    // same object.
                    instance = new ThumbnailUtility();
                }
                return instance;
            }
        }

        /// <summary>
        /// The bool crosses to unmanaged callers as a single byte.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Trim()
        {
            return Module1.a();
        }

        /// <summary>
        /// Being private, this constructor leaves Instance as the only way to get an object.
        /// </summary>
        private ThumbnailUtility() { }

        #region Internal Method

        /// <summary>
        /// 文字列をbyte配列に変換します
        /// </summary>
        /// <param name="encoding">エンコード方法</param>
        /// <param name="value">変換する文字列</param>
        /// <returns>変換したbyte配列</returns>
        private byte[] StringToByte(Encoding encoding, string value)
        {
            // A null encoding, or a null or empty string, gives null rather than an empty array.
            if (encoding != null && !String.IsNullOrEmpty(value))
            {
                return encoding.GetBytes(value.ToCharArray());
            }
            return null;
        }

        #endregion
    }
}
