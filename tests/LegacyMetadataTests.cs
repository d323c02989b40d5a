/*
 * Tests LegacyMetadata.Validate against installer.dat and maintenancetool.dat images built in
 * memory. Op, A and V assemble operation XML, and Dat writes it into a binary layout whose
 * trailing words must agree with the bytes written before them. Each test either expects Validate
 * to return, or to throw an IOException whose message ends with the number of the check that
 * refused. Inventory answers Validate's file-exists callback with true for one relative path only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Xunit;

public class LegacyMetadataTests {
    const string Target = @"C:\Program Files\App";
    static readonly byte[] Resource = Encoding.ASCII.GetBytes("resource text");
    /// <summary>
    /// Convert.ToHexString gives uppercase hex, the same form Program makes of its hash arguments.
    /// </summary>
    static readonly HashSet<string> Known = new HashSet<string> { Convert.ToHexString(SHA256.HashData(Resource)) };
    static readonly string Mkdir = Op(A(Target), V("createddir", "QString", Target) + V("forceremoval", "bool", "true") + V("uninstall-only", "bool", "true"));
    static readonly string Extract = Op(A("installer://AmneziaVPN/5.0.1.5.7z") + A(Target), Component + V("admin", "bool", "false") +
        V("files", "QString", Target + @"\installerResources\AmneziaVPN\5.0.1.5.txt") + V("sizeHint", "QString", "13"));
    static readonly string Execute = Op(A("cmd") + A("/c") + A(Target + @"\post_install.cmd"), Component + V("ExitCode", "int", "0"));
    static readonly string MinimumProgress = Op("", Component);
    /// <summary>
    /// This is a property rather than a field because static initializers run in textual order.
    /// Extract, Execute and MinimumProgress above would read a later static field while it was
    /// still null.
    /// </summary>
    static string Component => V("component", "QString", "AmneziaVPN");

    static string Op(string arguments, string values) => "<operation><arguments>" + arguments + "</arguments><values>" + values + "</values></operation>";
    static string A(string text) => "<argument>" + text + "</argument>";
    static string V(string name, string type, string text) => "<value name=\"" + name + "\" type=\"" + type + "\">" + text + "</value>";

    /// <summary>Lays out a maintenancetool.dat: the resource, the metadata (operation name and XML
    /// pairs between two counts), three zero words, the table and the 48-byte trailer.</summary>
    static byte[] Dat(params string[] texts) {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(Resource);
        // The cast happens before the division. Names and XML alternate, so eight texts give a
        // count of 4 pairs.
        w.Write((long)texts.Length / 2);
        foreach (string text in texts) { byte[] b = Encoding.UTF8.GetBytes(text); w.Write((long)b.Length); w.Write(b); }
        w.Write((long)texts.Length / 2);
        // This length runs from the first count through the closing count and leaves out the
        // resource.
        long metadataLength = stream.Position - Resource.Length;
        w.Write(0L); w.Write(0L); w.Write(0L);
        long countPos = stream.Position;
        // Ten 8-byte words follow countPos, so the word countPos + 80 equals the final length of
        // the array.
        foreach (long word in new[] { countPos - 16, 16, 0, Resource.Length, Resource.Length, metadataLength, 1, countPos + 80, 0x12023234L, -4439693689700849415L })
            w.Write(word);
        return stream.ToArray();
    }

    static bool Inventory(string path) => path == "installerResources/AmneziaVPN/5.0.1.5.txt";

    static IOException Refuse(string name, byte[] data, ISet<string> resources = null) =>
        Assert.Throws<IOException>(() => LegacyMetadata.Validate(name, data, Target, resources ?? Known, Inventory));

    static byte[] Words(params long[] words) {
        var data = new byte[words.Length * 8];
        for (int i = 0; i < words.Length; i++) BitConverter.GetBytes(words[i]).CopyTo(data, i * 8);
        return data;
    }

    [Fact]
    public void InstallerDatWithTheSixWordsIsAccepted() {
        LegacyMetadata.Validate("installer.dat", Words(0, 0, 0, 32, 0x12023234L, -4439693689700849416L), Target, Known, path => false);
    }

    [Fact]
    public void MaintenanceToolDatWithKnownResourceAndOperationsIsAccepted() {
        LegacyMetadata.Validate("maintenancetool.dat", Dat("Mkdir", Mkdir, "Extract", Extract, "Execute", Execute, "MinimumProgress", MinimumProgress),
            Target, Known, Inventory);
    }

    [Theory]
    [InlineData(5, 99)]  // one word short
    [InlineData(6, 101)] // the last word is the other cookie
    public void InstallerDatOfOtherSizeOrWordsIsRefused(int words, int check) {
        // The slice keeps 40 or 48 bytes. The 6-word row ends with a value one greater than the
        // accepted case's last word.
        Assert.EndsWith("Проверка M" + check + ".", Refuse("installer.dat", Words(0, 0, 0, 32, 0x12023234L, -4439693689700849415L)[..(words * 8)]).Message);
    }

    [Theory]
    [InlineData(8, true, 106)]   // the trailer's cookie
    [InlineData(0, false, 115)]  // a resource whose hash is not known
    [InlineData(112, true, 126)] // the metadata's closing count
    public void MaintenanceToolDatLayoutIsChecked(int wordFromEnd, bool known, int check) {
        byte[] data = Dat("MinimumProgress", MinimumProgress);
        // BinaryWriter writes little-endian, so this bumps the lowest byte of a word. 8 hits the
        // last word. 112 = 80 table bytes + 24 zero bytes + 8 reaches the closing count. 0 leaves
        // the bytes intact and only empties the known set.
        if (wordFromEnd > 0) data[data.Length - wordFromEnd]++;
        Assert.EndsWith("Проверка M" + check + ".", Refuse("maintenancetool.dat", data, known ? Known : new HashSet<string>()).Message);
    }

    /// <summary>
    /// Each row differs from an accepted operation in one point: forceremoval false, another
    /// component, an unlisted operation, another script, stray arguments, or ExitCode typed
    /// QString. The Copy row reuses MinimumProgress's XML, so the name and its XML are judged
    /// together.
    /// </summary>
    public static TheoryData<string, string, int> RefusedOperations => new TheoryData<string, string, int> {
        { "Mkdir", Op(A(Target), V("createddir", "QString", Target) + V("forceremoval", "bool", "false") + V("uninstall-only", "bool", "true")), 64 },
        { "Extract", Op(A("installer://SkufExpressMaintenance/5.0.1.6.7z") + A(Target), V("component", "QString", "SkufExpressMaintenance") +
            V("files", "QString", Target + @"\installerResources\SkufExpressMaintenance\5.0.1.6.txt")), 72 },
        { "CreateShortcut", Op(A(Target + @"\SkufExpress.exe") + A(@"C:\Users\a\Desktop\SkufExpress.lnk"), V("component", "QString", "SkufExpressMaintenance")), 75 },
        { "Execute", Op(A("cmd") + A("/c") + A(Target + @"\other.cmd"), Component), 89 },
        { "MinimumProgress", Op(A(Target), Component), 92 },
        { "Copy", MinimumProgress, 93 },
        { "Execute", Op(A("cmd") + A("/c") + A(Target + @"\post_install.cmd"), Component + V("ExitCode", "QString", "0")), 94 },
    };

    [Theory]
    [MemberData(nameof(RefusedOperations))]
    public void OperationIsRefusedNamingItsNumber(string name, string xml, int check) {
        // Mkdir goes first and is accepted, so every refusal here falls on the second operation,
        // numbered from 1.
        string message = Refuse("maintenancetool.dat", Dat("Mkdir", Mkdir, name, xml)).Message;
        Assert.StartsWith("Метаданные: операция 2. ", message);
        Assert.EndsWith("Проверка M" + check + ".", message);
    }

    [Theory]
    [InlineData("<operation>", typeof(XmlException))]
    [InlineData("\u00e9", typeof(DecoderFallbackException))] // its first byte is then made invalid UTF-8
    public void ParserAndDecoderErrorsAreWrapped(string xml, Type cause) {
        byte[] data = Dat("MinimumProgress", xml);
        // UTF-8 encodes é as C3 A9. Replacing the C3 with FF makes the sequence invalid, so
        // decoding it fails. The unterminated XML row is expected to find no such byte.
        int i = Array.IndexOf(data, (byte)0xC3);
        if (i >= 0) data[i] = 0xFF;
        IOException ex = Refuse("maintenancetool.dat", data);
        // The expected message names only the file and carries the parser or decoder failure as
        // its inner exception.
        Assert.Equal("Не удалось проверить данные старого установщика: maintenancetool.dat", ex.Message);
        Assert.IsType(cause, ex.InnerException);
    }
}
