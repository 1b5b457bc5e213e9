/*
 * Looks up strings by integer key from an embedded resource that is loaded once into a dictionary.
 * DecodeString(0) supplies the resource name, the stream passes through u.ed, and each entry's key
 * comes from its byte offset in the stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringTable
{
    public static string GetString(int index)
        => StringTableReader.Instance.Lookup(index);

    public static string DecodeString(int key)
    {
        var chars = "\u0013\u000E'\t,".ToCharArray();
        var i = chars.Length;
        while (--i >= 0)
            chars[i] = (char)(chars[i] ^ 125 ^ key);

        return new string(chars);
    }

    private sealed class StringTableReader
    {
        private static readonly StringDecoder decoder;
        public static readonly StringTableReader Instance;
        private Dictionary<int, string> strings;

        static StringTableReader()
        {
            decoder = DecodeString;
            Instance = new StringTableReader();
        }

        private StringTableReader()
        {
            Stream stream = u.ed(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder(0)));
            long length = stream.Length;
            var reader = new BinaryReader(stream);
            strings = new Dictionary<int, string>();
            while (stream.Position < length)
                strings.Add(((int)stream.Position + 75) ^ 28553, reader.ReadString());
        }

        public string Lookup(int index)
            => strings[index];
    }

    private delegate string StringDecoder(int key);
}
