/*
 * Shared helpers for building and reading PDU bytes: DcmStream instances preset to big endian,
 * zero-filled reserved fields, ASCII fields padded to a fixed width, and skipping bytes on an
 * input stream. PDU classes call these while writing their Bytes properties and while parsing from
 * a stream.
 */
using System;
using Themisto.Common;
using Themisto.IO;
using System.Linq;
using System.Text;
using Themisto.Data;

namespace Themisto.Network
{
    public static class Common
    {
        /// <summary>
        /// DcmStreamのインスタンスを取得する
        /// </summary>
        /// <returns>DcmStreamのインスタンス</returns>
        public static DcmStream GetStream()
        {
            return new DcmStream(Common.Endian);
        }
        
        /// <summary>
        /// 各バイト文字列でのエンディアンを返す。
        /// 通常PDUでは基本はビックエンディアンとする。
        /// </summary>
        public static DcmStream.eEndian Endian
        {
            get
            {
                return DcmStream.eEndian.Big;
            }
        }
        
        /// <summary>
        /// 予約バイトを指定された長さまで指定された値で埋める
        /// </summary>
        /// <param name="stream">DcmStreamのインスタンスを指定</param>
        /// <param name="len">指定長</param>
        public static void SetReservedByte(DcmStream stream, ushort len)
        {
            // 予約バイトは「00H」で埋める
            Byte[] reserved = Enumerable.Repeat<byte>(0x00, len).ToArray();
            // For len 3 this appends 00 00 00 at the stream's current end.
            stream.Add(reserved);
        }
        
        /// <summary>
        /// 文字列にパディングを行う
        /// </summary>
        /// <remarks>
        /// 指定された値の長さまでパディングバイトを設定する
        /// </remarks>
        public static string GetPaddingString(string value
                , ushort length, byte padding )
        {
            // Null and empty input both return null instead of a string made only of padding
            // bytes.
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Non-ASCII characters become '?' under ASCII encoding, and a value longer than length
            // throws inside GetStringBytes.
            return Encoding.ASCII.GetString(Common.GetStringBytes(value, length, padding));
        }
        
        /// <summary>
        /// 文字列をパディングしたbyte配列を取得する
        /// </summary>
        /// <remarks>
        /// 指定された値の長さまでパディングバイトを設定する
        /// </remarks>
        public static byte[] GetStringBytes(string value
                        , ushort length, byte padding)
        {
            byte[] values = Encoding.ASCII.GetBytes(value);

            // Length is compared in encoded bytes, and a value that is too long is an error rather
            // than being truncated.
            if (values.Length > length)
            {
                // 引数で指定された長さ以上の値が指定された
                throw new Themisto.Common.DcmException(Themisto.Common.ErrorCode.InvalidData, "string value too long");
            }
            else if (values.Length == length)
            {
                // 同じバイト長なら何もせず終了する
                return values;
            }

            // 指定された長さまでパディングする
            byte[] result = Enumerable.Repeat<byte>(padding, length).ToArray();
            // Example: value "AB", length 4, padding 0x20 gives 41 42 20 20, because the
            // padding-filled array is overwritten from index 0.
            Buffer.BlockCopy(values, 0, result, 0, values.Length);

            return result;
        }

        /// <summary>
        /// バッファを指定バイト分読み飛ばす
        /// </summary>
        /// <param name="input">入力</param>
        /// <param name="len">読み飛ばすバイト数</param>
        public static void SkipBytes(System.IO.Stream input, int len)
        {
            // On a non-seekable stream the skipped bytes are read into a discarded buffer;
            // otherwise Position is simply advanced by len.
            if (input.CanSeek == false)
            {
                // シーク不可の場合は読み飛ばしたデータにゴミが入ります
                byte[] buff = new byte[len];
                input.Read(buff, 0, len);
                return;
            }

            input.Position += len;
        }
    }
}
