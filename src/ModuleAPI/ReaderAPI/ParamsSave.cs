/*
 * Turns the reader's recorded settings into the byte block saved on the reader, and applies such a
 * block back through ParamSet. A setting survives only when ToText can render it: a primitive,
 * enum or string, or an array of one of these; any other value is skipped when saving. On loading,
 * each value is rebuilt as the type that Params gives for its key. The round trip uses the
 * invariant culture, so decimal separators do not depend on the host's settings.
 */
using System;
using System.Globalization;
using System.Text;
using ModuleLibrary;

namespace LanmeBex
{
    /// <summary>
    /// The reader's settings as the bytes kept on the reader (SaveConfiguration), and back: [len u16][01] and then
    /// one "key=value" line per value ParamSet has recorded (numbers, bools, enum names, strings; arrays comma-separated).
    /// Values of other types (read plans, filters, callbacks...) are not kept.
    /// </summary>
    internal static class ParamsSave
    {
        public static void BytesToParams(Reader rd, byte[] data)
        {
            // Fewer than 3 bytes cannot hold the header, so nothing is applied; the stored length
            // is not checked against the array.
            if (data == null || data.Length < 3)
                return;
            foreach (string line in Encoding.UTF8.GetString(data, 3, data.Length - 3).Split('\n'))
            {
                int eq = line.IndexOf('=');
                // A line without '=', such as the empty one after the final newline, is skipped.
                if (eq < 0)
                    continue;
                string key = line.Substring(0, eq);
                // The text after the first '=' is the value, so a value may itself contain '='.
                rd.ParamSet(key, FromText(rd.Params[key].Type, line.Substring(eq + 1)));
            }
        }

        public static byte[] ParamsTobytes(Reader rd, PARAMLS ls)
        {
            StringBuilder sb = new StringBuilder();
            // Any other ls gives a block with the header alone and no settings.
            if (ls == PARAMLS.ALL)
                foreach (var kv in rd.SettingDic)
                {
                    string text = ToText(kv.Value);
                    if (text != null)
                        sb.Append(kv.Key).Append('=').Append(text).Append('\n');
                }
            byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] data = new byte[3 + body.Length];
            // The length counts the 3-byte header too: a 10-byte body gives 00 0D 01 and then the
            // body.
            ByteConv.FromU16(data, 0, (ushort)data.Length);
            data[2] = 0x01;
            Array.Copy(body, 0, data, 3, body.Length);
            return data;
        }

        private static bool Plain(Type t)
        {
            return t.IsPrimitive || t.IsEnum || t == typeof(string);
        }

        private static string ToText(object v)
        {
            Array a = v as Array;
            if (a != null && Plain(a.GetType().GetElementType()))
            {
                string[] items = new string[a.Length];
                for (int i = 0; i < a.Length; i++)
                    items[i] = Convert.ToString(a.GetValue(i), CultureInfo.InvariantCulture);
                // An int[] of 1 and 2 becomes "1,2".
                return string.Join(",", items);
            }
            if (v != null && Plain(v.GetType()))
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            return null;
        }

        private static object FromText(Type t, string s)
        {
            if (t.IsArray)
            {
                // An empty value gives an empty array rather than one empty item.
                string[] items = s.Length == 0 ? new string[0] : s.Split(',');
                Array a = Array.CreateInstance(t.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++)
                    a.SetValue(FromText(t.GetElementType(), items[i]), i);
                return a;
            }
            if (t.IsEnum)
                return Enum.Parse(t, s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
