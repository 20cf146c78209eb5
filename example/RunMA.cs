/*
 * Drives the agent from the command line, much as the synchronization service would. Main loads
 * Schema.txt from the program's folder into a TypeDescriptionCollection and builds configuration
 * parameters from the trailing name=value arguments. An import passes the customData argument by
 * ref and prints the value the agent leaves in it. An export reads entries from an attribute-value
 * file, then runs BeginExport, one ExportEntry per entry and EndExport, and prints each entry's
 * anchor or error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExtensibleWfMA;
using Microsoft.MetadirectoryServices;

namespace RunMA
{
    /// <summary>
    /// Plays the synchronization service's part: loads the agent's schema, takes name=value arguments
    /// as configuration parameters and calls MACallExport.
    ///   RunMA import full|delta connectTo user password file customData [name=value ...]
    ///   RunMA export connectTo user password file [name=value ...]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            TypeDescriptionCollection types = LoadSchema(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.txt"));
            if (args[0] == "import")
            {
                // Any mode other than "full" runs a delta import; the parameters start after the
                // six fixed arguments.
                Console.WriteLine(Import(args[1] == "full", args[2], args[3], args[4], args[5], args[6], Parameters(args, 7), types));
            }
            else
            {
                foreach (string result in Export(args[1], args[2], args[3], ReadEntries(args[4], types), Parameters(args, 5), types))
                {
                    Console.WriteLine(result);
                }
            }
        }

        /// <summary>The schema: one line an attribute, "objectType attribute String|Integer [multi] [anchor]".</summary>
        public static TypeDescriptionCollection LoadSchema(string path)
        {
            TypeDescriptionCollection types = new TypeDescriptionCollection();
            Dictionary<string, TypeDescription> byName = new Dictionary<string, TypeDescription>();
            foreach (string line in File.ReadAllLines(path))
            {
                // Lines with fewer than three words, such as blank lines, are skipped.
                List<string> words = new List<string>(line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                if (words.Count < 3) continue;
                // The first line for an object type creates the type; later lines only add
                // attributes to it.
                if (!byName.ContainsKey(words[0]))
                {
                    byName[words[0]] = new TypeDescription(words[0]);
                    types.Add(byName[words[0]]);
                }
                // Enum.Parse here is case-sensitive, so the type must be spelled "String" or
                // "Integer", as in the schema format.
                AttributeDescription attribute = new AttributeDescription(words[1], (AttributeType)Enum.Parse(typeof(AttributeType), words[2]), words.Contains("multi"));
                byName[words[0]].Attributes.Add(attribute);
                if (words.Contains("anchor")) byName[words[0]].AnchorAttributes.Add(attribute);
            }
            return types;
        }

        public static ConfigParameterCollection Parameters(string[] args, int from)
        {
            ConfigParameterCollection parameters = new ConfigParameterCollection();
            for (int i = from; i < args.Length; i++)
            {
                // An argument without '=' gives a one-element array, so nameValue[1] throws
                // IndexOutOfRangeException.
                string[] nameValue = args[i].Split(new char[] { '=' }, 2);
                parameters.Add(new ConfigParameter(nameValue[0], nameValue[1]));
            }
            return parameters;
        }

        /// <summary>Runs an import into the file and returns the custom data that the agent hands back.</summary>
        public static string Import(bool full, string connectTo, string user, string password, string file, string customData, ConfigParameterCollection parameters, TypeDescriptionCollection types)
        {
            // On return, customData holds whatever the agent set in it.
            new MACallExport().GenerateImportFile(file, connectTo, user, password, parameters, full, types, ref customData);
            return customData;
        }

        /// <summary>Entries as attribute-value pairs: a dn: and an objectclass: line, name:value lines, an empty line after each.</summary>
        public static List<CSEntry> ReadEntries(string path, TypeDescriptionCollection types)
        {
            List<CSEntry> entries = new List<CSEntry>();
            string dn = null;
            List<string[]> pairs = new List<string[]>();
            // The appended empty line ends the last entry even when the file has no trailing blank
            // line.
            foreach (string line in new List<string>(File.ReadAllLines(path)) { "" })
            {
                // Only the first ':' splits a line, so values may contain colons: "req_comment: at
                // 10:30" gives " at 10:30", which is trimmed later. Names are not trimmed.
                string[] pair = line.Split(new char[] { ':' }, 2);
                if (pair.Length == 2 && pair[0] == "dn") dn = pair[1].Trim();
                else if (pair.Length == 2) pairs.Add(pair);
                else if (dn != null)
                {
                    // An entry without an objectclass line makes Find return null, which throws
                    // here.
                    CSEntry entry = new CSEntry(dn, types[pairs.Find(p => p[0] == "objectclass")[1].Trim()]);
                    foreach (string[] attribute in pairs)
                    {
                        if (attribute[0] == "objectclass") continue;
                        AttributeType type = entry[attribute[0]].DataType;
                        // Integer attributes are parsed as long and all others are kept as
                        // strings. A repeated name adds another value.
                        entry[attribute[0]].Values.Add(new Value(type == AttributeType.Integer ? (object)long.Parse(attribute[1].Trim()) : attribute[1].Trim(), type));
                    }
                    entries.Add(entry);
                    dn = null;
                    pairs.Clear();
                }
            }
            return entries;
        }

        /// <summary>Exports each entry as an Add; returns for each its DN with its anchor or its error.</summary>
        public static List<string> Export(string connectTo, string user, string password, List<CSEntry> entries, ConfigParameterCollection parameters, TypeDescriptionCollection types)
        {
            List<string> results = new List<string>();
            MACallExport agent = new MACallExport();
            agent.BeginExport(connectTo, user, password, parameters, types);
            foreach (CSEntry entry in entries)
            {
                try
                {
                    List<string> changed = new List<string>();
                    // Only attributes that have at least one value count as changed, and they are
                    // listed in schema order.
                    foreach (AttributeDescription attribute in types[entry.ObjectType].Attributes)
                    {
                        if (entry[attribute.Name].IsPresent) changed.Add(attribute.Name);
                    }
                    agent.ExportEntry(ModificationType.Add, changed.ToArray(), entry);
                    foreach (AttributeDescription anchor in types[entry.ObjectType].AnchorAttributes)
                    {
                        // The anchor is read from the entry after ExportEntry, so it shows what
                        // the export left there.
                        results.Add(entry.DN + " " + anchor.Name + "=" + entry[anchor.Name].Value);
                    }
                }
                catch (ExtensibleExtensionException ex)
                {
                    results.Add(entry.DN + " error: " + ex.Message);
                }
            }
            agent.EndExport();
            return results;
        }
    }
}
