/*
 * Creates a per-game profile plus an Auto Profiles rule that selects it when the given executable
 * runs. ValidateName enforces Windows filename rules, PathMatches evaluates existing rule paths,
 * and ReadXml loads XML with DTDs prohibited and a size cap. Create validates every input and
 * refuses duplicates before writing anything. It then saves the rules to a temp file, writes the
 * profile, and commits by moving the temp file over the rules file, so a failure removes the new
 * profile and the temp file.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace DS4Windows
{
    internal static class NexusGameProfileStore
    {
        internal static string ValidateName(string name)
        {
            name = (name ?? "").Trim();
            // The device part is the text before the first dot, uppercased, so "con.backup" is
            // rejected just like "CON".
            var device = name.Split('.')[0].ToUpperInvariant();
            if (name.Length == 0 || name.Length > 64 || name.EndsWith('.') || name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                || name.Any(c => c < ' ' || "<>:\"/\\|?*".Contains(c)) ||
                Array.Exists(new[] { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$" },
                    value => value.Equals(device, StringComparison.Ordinal)) ||
                device.Length == 4 && (device.StartsWith("COM") || device.StartsWith("LPT")) && "123456789".Contains(device[3]))
                throw new ArgumentException("Choose a profile name of 1–64 characters without Windows reserved names, filename symbols, or an .xml extension.");
            return name;
        }

        internal static XDocument ReadXml(string path)
        {
            using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8_000_000 });
            return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }

        internal static bool PathMatches(string rule, string path)
        {
            // Slashes are normalized on both sides. An empty or null rule matches every path.
            rule = (rule ?? "").Trim().Replace('/', '\\'); path = path.Replace('/', '\\');
            if (rule.Length == 0) return true;
            // A leading ^ means starts-with, a trailing $ means ends-with, and a leading * means
            // contains. Anything else needs full equality, ignoring case. For example,
            // "*\Game.exe" matches "C:\Games\Game.exe". A lone "^" falls through to equality.
            if (rule.Length > 1 && rule[0] == '^') return path.StartsWith(rule[1..], StringComparison.OrdinalIgnoreCase);
            if (rule.Length > 1 && rule[^1] == '$') return path.EndsWith(rule[..^1], StringComparison.OrdinalIgnoreCase);
            if (rule.Length > 1 && rule[0] == '*') return path.Contains(rule[1..], StringComparison.OrdinalIgnoreCase);
            return string.Equals(rule, path, StringComparison.OrdinalIgnoreCase);
        }

        internal static void Create(string directory, string name, string executable, XDocument profile, int controller, Action<string, string> commitRules = null)
        {
            name = ValidateName(name);
            // -1 means all controllers; otherwise controller is a slot index from 0 to the limit
            // minus 1.
            if (controller is < (-1) or >= ControlService.CURRENT_DS4_CONTROLLER_LIMIT) throw new ArgumentOutOfRangeException(nameof(controller));
            if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable) || !string.Equals(Path.GetExtension(executable), ".exe", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Select the game's installed .exe file, rather than a shortcut or launcher URL.");
            if (profile.Root?.Name != "DS4Windows") throw new InvalidDataException("The base profile is not a DS4Windows profile.");
            var profiles = Path.Combine(directory, "Profiles"); var rulesPath = Path.Combine(directory, "Auto Profiles.xml");
            Directory.CreateDirectory(profiles);
            var profilePath = Path.Combine(profiles, name + ".xml");
            // The check ignores case, so a name differing only in letter case still counts as
            // taken.
            if (Directory.EnumerateFiles(profiles, "*.xml").Any(p => string.Equals(Path.GetFileNameWithoutExtension(p), name, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("That profile name already exists. Choose a different name; existing profiles are never overwritten by this wizard.");
            var rules = File.Exists(rulesPath) ? ReadXml(rulesPath) : new XDocument(new XElement("Programs"));
            if (rules.Root?.Name != "Programs") throw new InvalidDataException("Auto Profiles could not be read. Repair that file before adding a rule.");
            // A rule with no path attribute casts to null, which PathMatches treats as empty and
            // thus as matching, so such a rule also blocks creation.
            if (rules.Root.Elements("Program").Any(p => PathMatches((string)p.Attribute("path")!, executable)))
                throw new InvalidOperationException("An existing Auto Profiles rule may already match this game. Review it in Auto Profiles before adding another rule.");
            var rule = new XElement("Program", new XAttribute("path", executable), new XAttribute("title", ""));
            if (controller == -1) rule.Add(new XAttribute("applyToAllControllers", true));
            // The profile goes in Controller{controller+1}, or in Controller1 when controller is
            // -1; all other slots get "(none)". For example, controller 2 fills Controller3.
            for (int i = 0; i < ControlService.CURRENT_DS4_CONTROLLER_LIMIT; i++) rule.Add(new XElement("Controller" + (i + 1), i == Math.Max(0, controller) ? name : "(none)"));
            rule.Add(new XElement("TurnOff", false)); rules.Root.Add(rule);
            // A unique temp name next to the rules file keeps the final move within the same
            // directory.
            string tempRules = rulesPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            bool wroteProfile = false;
            try
            {
                rules.Save(tempRules);
                using (var stream = new FileStream(profilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // The flag is set only after CreateNew succeeds, so a pre-existing file is
                    // never deleted by the catch block.
                    wroteProfile = true;
                    profile.Save(stream);
                    stream.Flush(flushToDisk: true);
                }
                (commitRules ?? ((source, destination) => File.Move(source, destination, true)))(tempRules, rulesPath);
            }
            catch
            {
                // Deleting the profile here keeps a failed commit from leaving a profile with no
                // rule.
                if (wroteProfile) File.Delete(profilePath);
                throw;
            }
            finally
            {
                // After a successful commit the temp file is gone, so this only cleans up after an
                // earlier failure.
                if (File.Exists(tempRules)) File.Delete(tempRules);
            }
        }
    }
}
