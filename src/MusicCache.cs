/*
 * Reads the manifest of the extracted music cache, kept in a folder beside the plugin assembly,
 * with a small hand-written JSON reader. Load treats a missing manifest.json, a different version
 * number or null pieces as no cache and returns null, which the installer uses to decide whether
 * to extract. ManifestReader walks the text with a single JsonCursor, filling MusicManifest,
 * MusicPiece and MusicLayer objects key by key and skipping keys it does not know. Pieces and
 * layers are gathered in lists and turned into arrays once their enclosing object closes.
 * Malformed text raises InvalidDataException or a number parse exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Reminiscence
{
    internal static class MusicCache
    {
        /// <summary>
        /// Load rejects a manifest with any other value. Raising this constant makes existing
        /// caches count as missing, and the installer then extracts again at startup.
        /// </summary>
        public const int ManifestVersion = 3;

        /// <summary>
        /// The "reminiscence-music" folder in the directory that holds the plugin assembly.
        /// </summary>
        public static string DirectoryForPlugin()
        {
            return Path.Combine(Path.GetDirectoryName(typeof(MusicCache).Assembly.Location), "reminiscence-music");
        }

        public static MusicManifest Load(string directory)
        {
            string manifest = Path.Combine(directory, "manifest.json");
            if (!File.Exists(manifest))
            {
                return null;
            }

            // Nothing here catches parse errors, so malformed JSON throws to the caller instead of
            // returning null.
            MusicManifest loaded = ManifestReader.Read(File.ReadAllText(manifest));
            if (loaded.version != ManifestVersion || loaded.pieces == null)
            {
                return null;
            }

            return loaded;
        }
    }

    [Serializable]
    internal sealed class MusicManifest
    {
        public int version;
        /// <summary>
        /// Read from the manifest. In the code shown, the installer decides on TLD pieces from what
        /// is on disk, not from this flag.
        /// </summary>
        public bool tld;
        /// <summary>
        /// Starts empty, so a manifest without a "pieces" key still yields a non-null array from
        /// Read.
        /// </summary>
        public MusicPiece[] pieces = Array.Empty<MusicPiece>();
    }

    [Serializable]
    internal sealed class MusicPiece
    {
        /// <summary>
        /// Every string and array starts non-null, so a key missing from the JSON leaves "" or an
        /// empty array rather than null.
        /// </summary>
        public string id = "";
        public string musicId = "";
        public string trackId = "";
        /// <summary>
        /// The installer gives "field" pieces two layers and a High snapshot, sends "boss" pieces
        /// to the boss track list, and treats any other value as a single-layer track.
        /// </summary>
        public string role = "";
        public string name = "";
        public float highTransitionSeconds;
        public bool layersShareLength;
        /// <summary>
        /// Layers are matched by id: the installer looks for "base", and also "high" for field
        /// pieces.
        /// </summary>
        public MusicLayer[] layers = Array.Empty<MusicLayer>();
    }

    [Serializable]
    internal sealed class MusicLayer
    {
        public string id = "";
        /// <summary>
        /// Path relative to the cache directory, which the installer joins onto it.
        /// </summary>
        public string file = "";
        /// <summary>
        /// Audio format values as recorded in the manifest. They are parsed as plain integers.
        /// </summary>
        public int sampleRate;
        public int channels;
        public int samples;
    }

    internal static class ManifestReader
    {
        /// <summary>
        /// Keys may come in any order. A repeated scalar key keeps its last value, while a repeated
        /// "pieces" key appends to the same list. Example: {"version":3,"pieces":[]} gives version
        /// 3 and an empty pieces array.
        /// </summary>
        public static MusicManifest Read(string json)
        {
            var reader = new JsonCursor(json);
            var manifest = new MusicManifest();
            var pieces = new List<MusicPiece>();
            // Each case must consume exactly one value after the colon. Otherwise the cursor falls
            // out of step and the next comma or brace check throws.
            reader.Object(key =>
            {
                switch (key)
                {
                    case "version":
                        manifest.version = reader.Int();
                        break;
                    case "tld":
                        manifest.tld = reader.Bool();
                        break;
                    case "pieces":
                        reader.Array(() => pieces.Add(ReadPiece(reader)));
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            });

            manifest.pieces = pieces.ToArray();
            return manifest;
        }

        /// <summary>
        /// Same key-dispatch pattern as Read. A nested "layers" array is read through ReadLayer
        /// before the piece is returned.
        /// </summary>
        private static MusicPiece ReadPiece(JsonCursor reader)
        {
            var piece = new MusicPiece();
            var layers = new List<MusicLayer>();
            reader.Object(key =>
            {
                switch (key)
                {
                    case "id":
                        piece.id = reader.String();
                        break;
                    case "musicId":
                        piece.musicId = reader.String();
                        break;
                    case "trackId":
                        piece.trackId = reader.String();
                        break;
                    case "role":
                        piece.role = reader.String();
                        break;
                    case "name":
                        piece.name = reader.String();
                        break;
                    case "highTransitionSeconds":
                        piece.highTransitionSeconds = reader.Float();
                        break;
                    case "layersShareLength":
                        piece.layersShareLength = reader.Bool();
                        break;
                    case "layers":
                        reader.Array(() => layers.Add(ReadLayer(reader)));
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            });

            piece.layers = layers.ToArray();
            return piece;
        }

        private static MusicLayer ReadLayer(JsonCursor reader)
        {
            var layer = new MusicLayer();
            reader.Object(key =>
            {
                switch (key)
                {
                    case "id":
                        layer.id = reader.String();
                        break;
                    case "file":
                        layer.file = reader.String();
                        break;
                    case "sampleRate":
                        layer.sampleRate = reader.Int();
                        break;
                    case "channels":
                        layer.channels = reader.Int();
                        break;
                    case "samples":
                        layer.samples = reader.Int();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            });

            return layer;
        }

        /// <summary>
        /// A forward-only position over the whole text. Every read skips leading whitespace first,
        /// through Peek or SkipSpace, and leaves _index just past what it consumed.
        /// </summary>
        private sealed class JsonCursor
        {
            private readonly string _text;
            private int _index;

            public JsonCursor(string text)
            {
                _text = text;
            }

            /// <summary>
            /// Reads '{', then repeats key, ':', callback while a comma follows, then expects '}'.
            /// A trailing comma fails, because String then expects '"' but finds '}'.
            /// </summary>
            public void Object(Action<string> field)
            {
                Expect('{');
                if (Peek() == '}')
                {
                    Take();
                    return;
                }

                while (true)
                {
                    string key = String();
                    Expect(':');
                    field(key);
                    if (Peek() != ',')
                    {
                        break;
                    }

                    Take();
                }

                Expect('}');
            }

            /// <summary>
            /// Same loop as Object, with the callback reading each element in place. "[]" returns
            /// without calling it.
            /// </summary>
            public void Array(Action element)
            {
                Expect('[');
                if (Peek() == ']')
                {
                    Take();
                    return;
                }

                while (true)
                {
                    element();
                    if (Peek() != ',')
                    {
                        break;
                    }

                    Take();
                }

                Expect(']');
            }

            /// <summary>
            /// Consumes one value of any kind without keeping it, picked by its first character.
            /// Objects and arrays recurse. Literals consume letters without checking the word, and
            /// numbers consume characters from the number set.
            /// </summary>
            public void Skip()
            {
                char value = Peek();
                if (value == '"')
                {
                    String();
                }
                else if (value == '{')
                {
                    Object(_ => Skip());
                }
                else if (value == '[')
                {
                    Array(Skip);
                }
                else if (value == 't' || value == 'f' || value == 'n')
                {
                    while (_index < _text.Length && char.IsLetter(_text[_index]))
                    {
                        _index++;
                    }
                }
                else
                {
                    while (_index < _text.Length && "-+.eE0123456789".IndexOf(_text[_index]) >= 0)
                    {
                        _index++;
                    }
                }
            }

            public string String()
            {
                Expect('"');
                var builder = new StringBuilder();
                while (_index < _text.Length)
                {
                    char value = _text[_index++];
                    if (value == '"')
                    {
                        return builder.ToString();
                    }

                    if (value != '\\')
                    {
                        builder.Append(value);
                        continue;
                    }

                    char escape = _text[_index++];
                    if (escape == 'u')
                    {
                        int code = int.Parse(_text.Substring(_index, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        _index += 4;
                        builder.Append((char)code);
                    }
                    else
                    {
                        builder.Append(escape == 'b' ? '\b'
                            : escape == 'f' ? '\f'
                            : escape == 'n' ? '\n'
                            : escape == 'r' ? '\r'
                            : escape == 't' ? '\t'
                            : escape == '"' ? '"'
                            : escape == '\\' ? '\\'
                            : escape == '/' ? '/'
                            : throw new InvalidDataException("Music manifest has an invalid string escape."));
                    }
                }

                throw new InvalidDataException("Music manifest has an unclosed string.");
            }

            public int Int()
            {
                // Parsed with the invariant culture. A fractional text such as "1.5" throws
                // FormatException here.
                return int.Parse(Number(), CultureInfo.InvariantCulture);
            }

            public float Float()
            {
                // The invariant culture makes "1.5" read the same whatever the system locale is.
                return float.Parse(Number(), CultureInfo.InvariantCulture);
            }

            public bool Bool()
            {
                // Only 't' leads to "true". Any other start is checked against "false", and a
                // mismatch throws.
                if (Peek() == 't')
                {
                    Literal("true");
                    return true;
                }

                Literal("false");
                return false;
            }

            /// <summary>
            /// Collects a run of number characters without checking their order. An empty run
            /// returns "", which the Int and Float parses reject.
            /// </summary>
            private string Number()
            {
                SkipSpace();
                int start = _index;
                while (_index < _text.Length && "-+.eE0123456789".IndexOf(_text[_index]) >= 0)
                {
                    _index++;
                }

                return _text.Substring(start, _index - start);
            }

            private void Literal(string word)
            {
                SkipSpace();
                for (int i = 0; i < word.Length; i++)
                {
                    if (_text[_index + i] != word[i])
                    {
                        throw new InvalidDataException("Music manifest has an invalid value.");
                    }
                }

                _index += word.Length;
            }

            /// <summary>
            /// Throws at the end of the text, so reads that go through Peek or Take never run past
            /// it.
            /// </summary>
            private char Peek()
            {
                SkipSpace();
                if (_index >= _text.Length)
                {
                    throw new InvalidDataException("Music manifest ended early.");
                }

                return _text[_index];
            }

            private char Take()
            {
                char value = Peek();
                _index++;
                return value;
            }

            /// <summary>
            /// Consumes one non-space character and throws when it is not the one expected.
            /// </summary>
            private void Expect(char expected)
            {
                char actual = Take();
                if (actual != expected)
                {
                    throw new InvalidDataException(string.Format("Music manifest expected '{0}'.", expected));
                }
            }

            private void SkipSpace()
            {
                while (_index < _text.Length && char.IsWhiteSpace(_text[_index]))
                {
                    _index++;
                }
            }
        }
    }
}
