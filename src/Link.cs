using System;
using System.IO;
using System.Text;

// Shortcuts (.lnk) written and read as files in the Shell Link Binary File Format
// ([MS-SHLLINK]) rather than through the shell's COM objects: there is no COM where
// setup runs without Windows, and the file is the real thing either way.
// All numbers in the format are little-endian, as BinaryWriter and BitConverter write them here.
internal static class Link {
    private const int HasLinkTargetIDList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasWorkingDir = 0x10,
                      HasIconLocation = 0x40, IsUnicode = 0x80;
    // Every shortcut's LinkCLSID, and the property set of System.AppUserModel.ID.
    private static readonly Guid ShellLink = new Guid("00021401-0000-0000-C000-000000000046");
    private static readonly Guid AppUserModel = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");

    // Writes lnk to start exe in dir, under name, with icon (index 0). appId is the
    // shortcut's AppUserModelID, so the shortcut and the app's windows group together
    // on the taskbar. A file already at lnk is overwritten: the caller has decided it is ours.
    public static void Make(string lnk, string exe, string dir, string name, string appId, string icon) {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        // ShellLinkHeader, 76 bytes. The target's attributes, times and size may be left 0.
        w.Write(0x4C);
        w.Write(ShellLink.ToByteArray());
        w.Write(HasLinkInfo | HasName | HasWorkingDir | HasIconLocation | IsUnicode);
        w.Write(new byte[4 + 3 * 8 + 4]);   // FileAttributes, three FILETIMEs, FileSize
        w.Write(0);                         // IconIndex
        w.Write(1);                         // ShowCommand: normal
        w.Write(new byte[2 + 10]);          // HotKey, reserved

        // LinkInfo: a VolumeID and the local path, in the ANSI code page and, as its header
        // of 0x24 bytes says, in Unicode too, for paths that code page cannot spell.
        byte[] ansi = Encoding.Default.GetBytes(exe + "\0"), wide = Encoding.Unicode.GetBytes(exe + "\0");
        // VolumeIDSize 0x11, DriveType 3 (fixed), no serial number, VolumeLabelOffset 0x10, empty label.
        byte[] volume = { 0x11, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0 };
        // Offsets from the start of LinkInfo; each CommonPathSuffix is an empty string.
        int local = 0x24 + volume.Length, suffix = local + ansi.Length;
        int localWide = suffix + 1, suffixWide = localWide + wide.Length;
        w.Write(suffixWide + 2);            // LinkInfoSize
        w.Write(0x24);                      // LinkInfoHeaderSize
        w.Write(1);                         // VolumeIDAndLocalBasePath
        w.Write(0x24); w.Write(local); w.Write(0); w.Write(suffix); w.Write(localWide); w.Write(suffixWide);
        w.Write(volume); w.Write(ansi); w.Write((byte)0); w.Write(wide); w.Write((short)0);

        // StringData in the format's order (NAME, RELATIVE_PATH, WORKING_DIR, ARGUMENTS,
        // ICON_LOCATION), of which this shortcut has three: a count of UTF-16 units, then the units.
        foreach (var s in new[] { name, dir, icon }) {
            w.Write((short)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        // PropertyStoreDataBlock holding one serialized property storage ([MS-PROPSTORE]) with
        // System.AppUserModel.ID (property id 5) as a VT_LPWSTR: a count of characters with the
        // NUL, then the characters, padded to 4 bytes.
        byte[] id = Encoding.Unicode.GetBytes(appId + "\0");
        int padded = (id.Length + 3) & ~3;
        int value = 4 + 4 + 1 + 2 + 2 + 4 + padded;     // ValueSize, Id, Reserved, Type, Padding, Length, text
        int storage = 4 + 4 + 16 + value + 4;           // StorageSize, Version, FormatID, the value, end of values
        w.Write(4 + 4 + storage + 4);                   // BlockSize, BlockSignature, the storage, end of storages
        w.Write(unchecked((int)0xA0000009));
        w.Write(storage); w.Write(0x53505331); w.Write(AppUserModel.ToByteArray());
        w.Write(value); w.Write(5); w.Write((byte)0); w.Write((short)0x1F); w.Write((short)0); w.Write(appId.Length + 1);
        w.Write(id); w.Write(new byte[padded - id.Length]);
        w.Write(0);                         // no more values
        w.Write(0);                         // no more storages
        w.Write(0);                         // TerminalBlock
        File.WriteAllBytes(lnk, m.ToArray());
    }

    // The target path a shortcut holds in its LinkInfo: the Unicode path where the LinkInfo
    // header has one, else the ANSI one. A file without LinkInfo, or no shortcut at all, gives "".
    public static string Target(string lnk) {
        byte[] b = File.ReadAllBytes(lnk);
        if (b.Length < 0x4C || BitConverter.ToInt32(b, 0) != 0x4C) return "";
        int flags = BitConverter.ToInt32(b, 20), p = 0x4C;
        // Shortcuts made by Windows carry an IDList first: a 2-byte size, then that many bytes.
        if ((flags & HasLinkTargetIDList) != 0) p += 2 + BitConverter.ToUInt16(b, p);
        // Without VolumeIDAndLocalBasePath the target is on a network share and has no local path.
        if ((flags & HasLinkInfo) == 0 || (BitConverter.ToInt32(b, p + 8) & 1) == 0) return "";
        if (BitConverter.ToInt32(b, p + 4) >= 0x24)
            return Text(b, p + BitConverter.ToInt32(b, p + 28), Encoding.Unicode, 2);
        return Text(b, p + BitConverter.ToInt32(b, p + 16), Encoding.Default, 1);
    }

    // The string at b[at] up to its NUL, in characters of width bytes.
    private static string Text(byte[] b, int at, Encoding e, int width) {
        int end = at;
        while (end + width <= b.Length && (b[end] != 0 || b[end + width - 1] != 0)) end += width;
        return e.GetString(b, at, end - at);
    }
}
