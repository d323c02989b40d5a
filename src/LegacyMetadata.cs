/*
 * Checks an old installer's binary metadata before an update goes ahead, and throws IOException at
 * the first mismatch. Validate handles two file names. installer.dat must be a fixed 48-byte
 * block. maintenancetool.dat is read through a trailer at its end, which locates the resource
 * blocks and a metadata block. Each resource's SHA-256 must be in the caller's set. Each metadata
 * entry is an operation name plus XML, and Operation checks it against a fixed allow-list after
 * rewriting the install directory to a placeholder. Any other exception is wrapped in IOException,
 * so callers catch one type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

internal static class LegacyMetadata {
    private const long Marker = 0x12023234L, DatCookie = -4439693689700849415L,
        ExeCookie = -4439693689700849416L;
    private const string Rel = "@RELOCATABLE_PATH@";
    /// <summary>
    /// Every caller passes a fixed numeric tag explicitly, overriding the attribute's default, and
    /// the tag ends the message so a failure names which check failed.
    /// </summary>
    private static void Require(bool condition, [System.Runtime.CompilerServices.CallerLineNumber] int check = 0) {
        if (!condition) throw new IOException("Неизвестные или изменённые данные старого установщика. " +
            "Обновление остановлено до запуска IFW. Проверка M" + check + ".");
    }
    /// <summary>
    /// The bounds check turns an offset that leaves fewer than eight bytes into a validation error
    /// instead of an argument exception.
    /// </summary>
    private static long Word(byte[] data, int offset) { Require(offset >= 0 && offset <= data.Length - 8, 21); return BitConverter.ToInt64(data, offset); }
    /// <summary>
    /// Returns uppercase hex without dashes, the form looked up in the resources set.
    /// </summary>
    private static string Hash(byte[] data, int offset, int length) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(data, offset, length)).Replace("-", ""); }
    /// <summary>
    /// Reads an int64 byte count and then that many bytes. The count must be at most 256 KiB and
    /// must not pass end. Invalid UTF-8 throws, and Validate's outer catch turns that into
    /// IOException.
    /// </summary>
    private static string Text(BinaryReader reader, long end) { long n = reader.ReadInt64(); Require(n >= 0 && n <= 262144 && n <= end - reader.BaseStream.Position, 26); return new UTF8Encoding(false, true).GetString(reader.ReadBytes((int)n)); }
    private static string Normalize(string s, string target) { string t = target.Replace('\\', '/').TrimEnd('/'); return s.Replace('\\', '/').Replace(t, Rel); }
    private static bool Args(string[] actual, params string[] expected) { return actual.SequenceEqual(expected, StringComparer.Ordinal); }
    private static void Operation(string name, string xml, string target, Func<string, bool> inventory) {
        // DTDs are prohibited and no resolver is set, so external entities are not loaded, and
        // input is capped at 256 KiB characters.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 262144 };
        var doc = new XmlDocument { XmlResolver = null };
        using (var r = XmlReader.Create(new StringReader(xml), settings)) doc.Load(r);
        var root = doc.DocumentElement;
        Require(root != null && root.Name == "operation" && root.Attributes.Count == 0, 39);
        // Only element children count, so whitespace and comments between elements are ignored.
        var children = root.ChildNodes.OfType<XmlElement>().ToArray();
        Require(children.Length == 2 && children[0].Name == "arguments" && children[1].Name == "values", 41);
        Require(children.All(e => e.Attributes.Count == 0), 42);
        var args = children[0].ChildNodes.OfType<XmlElement>().ToArray();
        Require(args.All(e => e.Name == "argument" && e.Attributes.Count == 0 && !e.ChildNodes.OfType<XmlElement>().Any()), 44);
        var arguments = args.Select(e => Normalize(e.InnerText, target)).ToArray();
        // types keeps each value's declared type for the final type check.
        var values = new Dictionary<string, string>(); var types = new Dictionary<string, string>();
        foreach (var v in children[1].ChildNodes.OfType<XmlElement>()) {
            Require(v.Name == "value" && v.Attributes.Count == 2 && v.HasAttribute("name") && v.HasAttribute("type") && !v.ChildNodes.OfType<XmlElement>().Any(), 49);
            string key = v.GetAttribute("name"); Require(!values.ContainsKey(key), 50);
            values.Add(key, Normalize(v.InnerText, target)); types.Add(key, v.GetAttribute("type"));
        }
        // Lists every value name allowed for this operation with its required type, built up per
        // branch. A value is optional unless a branch requires it, and any value outside this list
        // fails the last check.
        var expected = new Dictionary<string, string>();
        // Every operation except Mkdir must name one of two components. Later branches index
        // component directly because this check guarantees it exists.
        if (name != "Mkdir") { expected.Add("component", "QString"); Require(values.ContainsKey("component") && (values["component"] == "AmneziaVPN" || values["component"] == "SkufExpressMaintenance"), 56); }
        expected.Add("admin", "bool"); if (values.ContainsKey("admin")) Require(values["admin"] == "true" || values["admin"] == "false", 59);
        if (name == "Mkdir") {
            // Mkdir takes the install directory itself as its only argument and allows no
            // component value.
            Require(Args(arguments, Rel), 61);
            expected.Add("createddir", "QString"); expected.Add("forceremoval", "bool"); expected.Add("uninstall-only", "bool");
            Require(values.ContainsKey("createddir") && values["createddir"] == Rel, 63);
            Require(values.ContainsKey("forceremoval") && values["forceremoval"] == "true", 64);
            Require(values.ContainsKey("uninstall-only") && values["uninstall-only"] == "true", 65);
        } else if (name == "Extract") {
            Require(arguments.Length == 2 && arguments[1] == Rel, 67);
            var m = Regex.Match(arguments[0], @"\Ainstaller://(AmneziaVPN|SkufExpressMaintenance)/(5\.0\.1\.(?:[5-9]|10)[a-zA-Z0-9_-]*)\.7z\z");
            Require(m.Success && values["component"] == m.Groups[1].Value, 69);
            // For that example the resource is installerResources/AmneziaVPN/5.0.1.7.txt. The
            // files value must point to it under the placeholder, and the inventory callback must
            // accept it.
            string resource = "installerResources/" + m.Groups[1].Value + "/" + m.Groups[2].Value + ".txt";
            expected.Add("files", "QString"); expected.Add("sizeHint", "QString");
            Require(values.ContainsKey("files") && values["files"] == "@RELOCATABLE_PATH@/" + resource && inventory(resource), 72);
            if (values.ContainsKey("sizeHint")) Require(long.TryParse(values["sizeHint"], out long size) && size >= 0, 73);
        } else if (name == "CreateShortcut") {
            Require(values["component"] == "AmneziaVPN" && (arguments.Length == 2 || arguments.Length == 5) && arguments[0] == "@RELOCATABLE_PATH@/SkufExpress.exe", 75);
            // The link must be in the all-users Start Menu or on a desktop under the system
            // drive's Users folder, such as C:/Users/name/Desktop or its OneDrive variant. The
            // user segment excludes slashes, dots and reserved characters.
            string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms).Replace('\\', '/') + "/SkufExpress.lnk";
            string usersPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Users").Replace('\\', '/');
            Require(arguments[1] == startMenu || Regex.IsMatch(arguments[1], @"\A" + Regex.Escape(usersPath) + @"/[^/.:<>|\""?*]+/(?:OneDrive/)?(?:Desktop|Рабочий стол)/SkufExpress\.lnk\z"), 79);
            // The five-argument form adds a working directory, an icon file and an icon index.
            // Each is fixed except the icon's last version digit, which must be 0–2.
            if (arguments.Length == 5) Require(arguments[2] == "workingDirectory=@RELOCATABLE_PATH@" &&
                Regex.IsMatch(arguments[3], @"\AiconPath=@RELOCATABLE_PATH@/SkufExpress-0\.3\.[0-2]\.ico\z") && arguments[4] == "iconId=0", 80);
            expected.Add("createddirs", "QStringList");
            if (values.ContainsKey("createddirs")) Require(values["createddirs"] == "AAAACwAAAAAA", 83);
        } else if (name == "Execute") {
            Require(values["component"] == "AmneziaVPN", 85);
            // Only these three exact command lines pass; the latter two each carry an UNDOEXECUTE
            // part.
            bool ok = Args(arguments, "cmd", "/c", "@RELOCATABLE_PATH@/post_install.cmd") ||
                Args(arguments, "powershell.exe", "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", "@RELOCATABLE_PATH@/configure_service.ps1", "UNDOEXECUTE", "cmd", "/c", "@RELOCATABLE_PATH@/post_uninstall.cmd") ||
                Args(arguments, "sc", "create", "SkufExpress-service", "binpath=", "\"@RELOCATABLE_PATH@/SkufExpress-service.exe\"", "start=", "auto", "depend=", "BFE/nsi", "UNDOEXECUTE", "cmd", "/c", "@RELOCATABLE_PATH@/post_uninstall.cmd");
            Require(ok, 89);
            expected.Add("ExitCode", "int"); if (values.ContainsKey("ExitCode")) Require(values["ExitCode"] == "0", 90);
        } else if (name == "MinimumProgress") Require(arguments.Length == 0, 92);
        else Require(false, 93);
        // Rejects any value not allowed for this operation or declared with a different type.
        foreach (string key in values.Keys) Require(expected.ContainsKey(key) && expected[key] == types[key], 94);
    }
    internal static void Validate(string name, byte[] data, string target, ISet<string> resources, Func<string, bool> inventory) {
        try {
            if (name == "installer.dat") {
                // installer.dat is exactly six words compared against fixed values.
                Require(data.Length == 48, 99);
                long[] values = { 0, 0, 0, 32, Marker, ExeCookie };
                for (int i = 0; i < values.Length; i++) Require(Word(data, i * 8) == values[i], 101);
                return;
            }
            // 104 bytes is the smallest size that fits the trailer for one resource plus the three
            // zero words before it.
            Require(name == "maintenancetool.dat" && data.Length >= 104 && data.Length <= 4194304, 104);
            int total = data.Length; Require(Word(data, total - 8) == DatCookie && Word(data, total - 16) == Marker && Word(data, total - 24) == total, 106);
            long count = Word(data, total - 32); Require(count >= 1 && count <= 16, 107);
            // Read back from the end, the trailer holds the cookie, marker, length, count,
            // metadata length and offset, then count offset/length pairs, then a word pair at
            // countPos. Example: total 200 and count 1 give countPos 120, with the pairs at 136
            // and the metadata offset at 152.
            int countPos = total - ((int)count * 16 + 64);
            long metadataStart = Word(data, countPos); Require(Word(data, countPos + 8) == 16 && metadataStart == countPos - 16, 109);
            Require(Word(data, countPos - 8) == 0 && Word(data, countPos - 16) == 0 && Word(data, countPos - 24) == 0, 110);
            // Resources must lie back to back from byte 0. Each one is non-empty, ends before
            // countPos, and has its hash in resources.
            long expectedOffset = 0;
            for (int i = 0; i < count; i++) {
                long offset = Word(data, countPos + 16 + i * 16), length = Word(data, countPos + 24 + i * 16);
                Require(offset == expectedOffset && length > 0 && length <= countPos - offset, 114);
                Require(resources.Contains(Hash(data, (int)offset, (int)length)), 115);
                expectedOffset += length;
            }
            long mOffset = Word(data, total - 48), mLength = Word(data, total - 40);
            // The metadata block follows the last resource directly and ends right before the
            // three zero words, at 96 in the example.
            Require(mOffset == expectedOffset && mLength >= 16 && mOffset + mLength == countPos - 24, 118);
            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8)) {
                // Layout: the operation count, then a name and an XML string per operation, then
                // the count again as the block's last word.
                reader.BaseStream.Position = mOffset; long operations = reader.ReadInt64();
                Require(operations >= 1 && operations <= 512, 120);
                for (int i = 0; i < operations; i++) {
                    // The limit leaves out the trailing count word, so strings cannot run into it.
                    string operation = Text(reader, mOffset + mLength - 8), xml = Text(reader, mOffset + mLength - 8);
                    // Operation failures are rewrapped with the 1-based operation number. XML
                    // parse errors are not IOException, so they get the generic wrap below
                    // instead.
                    try { Operation(operation, xml, target, inventory); }
                    catch (IOException ex) { throw new IOException("Метаданные: операция " + (i + 1) + ". " + ex.Message, ex); }
                }
                // Ensures no unread bytes remain between the last operation and the repeated
                // count.
                Require(reader.BaseStream.Position == mOffset + mLength - 8 && reader.ReadInt64() == operations, 126);
            }
        } catch (Exception ex) {
            // An IOException passes through unchanged; anything else, such as an invalid UTF-8 or
            // XML error, becomes an IOException that names the file.
            if (ex is IOException) throw;
            throw new IOException("Не удалось проверить данные старого установщика: " + name, ex);
        }
    }
}
