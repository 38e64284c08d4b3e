// Stand-in for Windows' reg.exe under Mono: `reg export KEY FILE [/y]` writes the key, with its
// subkeys and values, from Mono's registry store to a .reg file (UTF-16, as reg.exe writes it), and
// `reg import FILE` puts what such a file holds back. Built by stubs/env.sh into stubs/build/bin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

static class Reg
{
    static int Main(string[] args)
    {
        try
        {
            // A fourth argument such as /y is never read, so an existing file is always
            // overwritten; reg.exe without /y asks before overwriting.
            if (args.Length >= 3 && args[0].Equals("export", StringComparison.OrdinalIgnoreCase)) return Export(args[1], args[2]);
            if (args.Length >= 2 && args[0].Equals("import", StringComparison.OrdinalIgnoreCase)) return Import(args[1]);
            Console.Error.WriteLine("ERREUR : syntaxe non valide (export CLÉ FICHIER /y, import FICHIER).");
            return 1;
        }
        catch (Exception ex) { Console.Error.WriteLine("ERREUR : " + ex.Message); return 1; }
    }

    static RegistryKey Hive(string name)
    {
        switch (name.ToUpperInvariant())
        {
            case "HKCU": case "HKEY_CURRENT_USER": return Registry.CurrentUser;
            case "HKLM": case "HKEY_LOCAL_MACHINE": return Registry.LocalMachine;
            case "HKCR": case "HKEY_CLASSES_ROOT": return Registry.ClassesRoot;
            case "HKU": case "HKEY_USERS": return Registry.Users;
            default: throw new Exception("ruche inconnue : " + name);
        }
    }

    static string LongHive(RegistryKey h)
    {
        return h == Registry.CurrentUser ? "HKEY_CURRENT_USER" : h == Registry.LocalMachine ? "HKEY_LOCAL_MACHINE" : h == Registry.ClassesRoot ? "HKEY_CLASSES_ROOT" : "HKEY_USERS";
    }

    static int Export(string key, string file)
    {
        int s = key.IndexOf('\\');
        RegistryKey hive = Hive(s < 0 ? key : key.Substring(0, s));
        string path = s < 0 ? "" : key.Substring(s + 1);
        using (RegistryKey k = path.Length == 0 ? hive : hive.OpenSubKey(path))
        {
            if (k == null) { Console.Error.WriteLine("ERREUR : le système n'a pas trouvé la clé ou la valeur de Registre spécifiée."); return 1; }
            var sb = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
            Write(sb, k, LongHive(hive) + (path.Length > 0 ? "\\" + path : ""));
            File.WriteAllText(file, sb.ToString(), Encoding.Unicode);
        }
        Console.WriteLine("L'opération a réussi.");
        return 0;
    }

    static void Write(StringBuilder sb, RegistryKey k, string name)
    {
        sb.Append("\r\n[").Append(name).Append("]\r\n");
        foreach (string v in k.GetValueNames())
        {
            sb.Append(v.Length == 0 ? "@" : Quote(v)).Append('=');
            object o = k.GetValue(v, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            switch (k.GetValueKind(v))
            {
                case RegistryValueKind.DWord: sb.Append("dword:").Append(((uint)Convert.ToInt32(o)).ToString("x8")); break;
                case RegistryValueKind.QWord: sb.Append(Hex("hex(b):", BitConverter.GetBytes(Convert.ToInt64(o)))); break;
                case RegistryValueKind.Binary: sb.Append(Hex("hex:", (byte[])o)); break;
                case RegistryValueKind.ExpandString: sb.Append(Hex("hex(2):", Encoding.Unicode.GetBytes((string)o + "\0"))); break;
                case RegistryValueKind.MultiString: sb.Append(Hex("hex(7):", Encoding.Unicode.GetBytes(string.Concat(((string[])o).Select(x => x + "\0")) + "\0"))); break;
                default: sb.Append(Quote(Convert.ToString(o))); break;
            }
            sb.Append("\r\n");
        }
        foreach (string sub in k.GetSubKeyNames())
            using (RegistryKey c = k.OpenSubKey(sub)) if (c != null) Write(sb, c, name + "\\" + sub);
    }

    static string Quote(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    static string Hex(string prefix, byte[] b) { return prefix + string.Join(",", b.Select(x => x.ToString("x2"))); }

    static int Import(string file)
    {
        // Continuation lines end with a backslash; they are joined before parsing.
        var lines = new List<string>();
        string pending = "";
        foreach (string raw in File.ReadAllLines(file))
        {
            string l = pending + raw.Trim();
            if (l.EndsWith("\\") && !l.StartsWith("[")) { pending = l.Substring(0, l.Length - 1); continue; }
            pending = "";
            lines.Add(l);
        }
        RegistryKey cur = null;
        try
        {
            foreach (string l in lines)
            {
                if (l.Length == 0 || l.StartsWith(";") || l.StartsWith("Windows Registry Editor") || l == "REGEDIT4") continue;
                if (l.StartsWith("["))
                {
                    if (cur != null) { cur.Dispose(); cur = null; }
                    string name = l.Substring(1, l.LastIndexOf(']') - 1);
                    bool delete = name.StartsWith("-");
                    if (delete) name = name.Substring(1);
                    int s = name.IndexOf('\\');
                    RegistryKey hive = Hive(s < 0 ? name : name.Substring(0, s));
                    if (delete) hive.DeleteSubKeyTree(name.Substring(s + 1), false);
                    else cur = hive.CreateSubKey(name.Substring(s + 1));
                    continue;
                }
                if (cur == null) continue;
                int eq;
                string vname = ReadName(l, out eq);
                string data = l.Substring(eq + 1);
                if (data == "-") cur.DeleteValue(vname, false);
                else if (data.StartsWith("\"")) cur.SetValue(vname, Unquote(data), RegistryValueKind.String);
                else if (data.StartsWith("dword:")) cur.SetValue(vname, unchecked((int)Convert.ToUInt32(data.Substring(6), 16)), RegistryValueKind.DWord);
                else if (data.StartsWith("hex(b):")) cur.SetValue(vname, BitConverter.ToInt64(Bytes(data.Substring(7)), 0), RegistryValueKind.QWord);
                else if (data.StartsWith("hex(2):")) cur.SetValue(vname, Encoding.Unicode.GetString(Bytes(data.Substring(7))).TrimEnd('\0'), RegistryValueKind.ExpandString);
                else if (data.StartsWith("hex(7):")) cur.SetValue(vname, Encoding.Unicode.GetString(Bytes(data.Substring(7))).TrimEnd('\0').Split('\0'), RegistryValueKind.MultiString);
                else if (data.StartsWith("hex:")) cur.SetValue(vname, Bytes(data.Substring(4)), RegistryValueKind.Binary);
                else throw new Exception("valeur illisible : " + l);
            }
        }
        finally { if (cur != null) cur.Dispose(); }
        Console.WriteLine("L'opération a réussi.");
        return 0;
    }

    static string ReadName(string l, out int eq)
    {
        if (l.StartsWith("@")) { eq = l.IndexOf('='); return ""; }
        int i = 1;
        var sb = new StringBuilder();
        for (; i < l.Length && l[i] != '"'; i++) { if (l[i] == '\\' && i + 1 < l.Length) i++; sb.Append(l[i]); }
        eq = l.IndexOf('=', i);
        return sb.ToString();
    }

    static string Unquote(string s)
    {
        var sb = new StringBuilder();
        for (int i = 1; i < s.Length - 1; i++) { if (s[i] == '\\' && i + 1 < s.Length - 1) i++; sb.Append(s[i]); }
        return sb.ToString();
    }

    static byte[] Bytes(string hex)
    {
        return hex.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToByte(x.Trim(), 16)).ToArray();
    }
}
