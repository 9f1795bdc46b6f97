/*
 * Keeps a fixed tree of report configuration entries (folders for headers, footers, style sheets
 * and subreports, with report files as leaves) and writes it into the database's CfgNodes.
 * Initialize stores the requested version and, only when some entry has a Version at or above it,
 * calls UpdateLogin, which opens a session and runs Scan inside a transaction before saving. Scan
 * walks the tree depth-first, parent before children, and passes each entry's Guid down as the
 * parent of its children. Entries that pass the version and optional ReportName filters are
 * created or renamed by UpdateConfig, and leaves get an embedded attribute naming their file. Find
 * resolves a separator-delimited name path against the same tree without touching the database.
 */
using System;
using System.Linq;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Config;
using Soneta.Langs;
using Soneta.Tools;
using Soneta.Types;

namespace IxmeRa.KonwersjaRaportow
{
    internal class DxConfigurationReportUpdater
    {
        /// <summary>
        /// Optional filter for Scan: null means every entry passing the version test is updated;
        /// otherwise only entries whose Name equals this value, with one leading '/' removed, are
        /// updated.
        /// </summary>
        public string ReportName { get; set; }

        /// <summary>
        /// Root of the configuration tree. Entries with a FileName become leaf nodes and the rest
        /// become folder nodes; entries without an explicit Version keep 0, so a version test only
        /// selects them when the requested Version is 0 or less.
        /// </summary>
        [TranslateIgnore]
        internal static readonly RepxConfig ConfigRoot = new RepxConfig()
        {
            Name = "XtraReports",
            Guid = new UniqueGuid("00000000-9015-0001-0000-000000000000"),
            Children = new RepxConfig[]
            {
                new RepxConfig()
                {
                    // Each folder entry's Guid is passed to Scan as the parent Guid of its
                    // children, so children are attached to this node.
                    Name = "Nagłówki",
                    Guid = new UniqueGuid("00000000-9015-0002-0000-000000000000"),
                    Children = new RepxConfig[]
                    {
                        new RepxConfig()
                        {
                            Name = "nagłówek - dokument",
                            Guid = new UniqueGuid("00000000-9015-0002-0001-000000000000"),
                            FileName = "NaglowekDokument.repx"
                        },
                        new RepxConfig()
                        {
                            Name = "nagłówek - lista",
                            Guid = new UniqueGuid("00000000-9015-0002-0002-000000000000"),
                            FileName = "NaglowekLista.repx"
                        },
                        new RepxConfig()
                        {
                            Name = "nagłowek - dokumentu handlowego",
                            Guid = new UniqueGuid("00000000-9015-0002-0003-000000000000"),
                            FileName = "NaglowekDokumentuHandlowego.repx",
                            Version = 23040000
                        },
                        new RepxConfig()
                        {
                            Name = "nagłówek - tytułowa",
                            Guid = new UniqueGuid("00000000-9015-0005-0005-000000000000"),
                            FileName = "NaglowekTytulowa.repx",
                            Version = 23040000
                        },
                        new RepxConfig()
                        {
                            Name = "nagłówek dokument kip",
                            Guid = new UniqueGuid("00000000-9015-0005-0006-000000000000"),
                            FileName = "NaglowekDokumentKip.repx",
                            Version = 19050000
                        },
                        new RepxConfig()
                        {
                            Name = "naglowek - pracodawca",
                            Guid = new UniqueGuid("00000000-9015-0005-0007-000000000000"),
                            FileName = "NaglowekPracodawca.repx",
                            Version = 23040000
                        },
                        new RepxConfig()
                        {
                            Name = "nagłówek - dokumentu kzp",
                            Guid = new UniqueGuid("00000000-9015-0005-0008-000000000000"),
                            FileName = "NaglowekDokumentKZP.repx",
                            Version = 23040000
                        },
                    }
                },
                new RepxConfig()
                {
                    Name = "Stopki",
                    Guid = new UniqueGuid("00000000-9015-0003-0000-000000000000"),
                    Children = new RepxConfig[]
                    {
                        new RepxConfig()
                        {
                            Name = "stopka",
                            Guid = new UniqueGuid("00000000-9015-0003-0001-000000000000"),
                            FileName = "Stopka.repx"
                        }
                    }
                },
                new RepxConfig()
                {
                    Name = "Arkusze stylów",
                    Guid = new UniqueGuid("00000000-9015-0004-0000-000000000000"),
                    Children = new RepxConfig[]
                    {
                        new RepxConfig()
                        {
                            // Leaves here point to .repss files rather than .repx files;
                            // UpdateConfig stores them the same way.
                            Name = "standardowy",
                            Guid = new UniqueGuid("00000000-9015-0004-0001-000000000000"),
                            FileName = "StyleStandardowy.repss"
                        },
                        new RepxConfig()
                        {
                            Name = "standardowy2",
                            Guid = new UniqueGuid("00000000-9015-0004-0002-000000000000"),
                            FileName = "StyleStandardowy2.repss"
                        },
                        new RepxConfig()
                        {
                            Name = "standardowy3",
                            Guid = new UniqueGuid("00000000-9015-0004-0003-000000000000"),
                            FileName = "StyleStandardowy3.repss"
                        },
                    }
                },
                new RepxConfig()
                {
                    Name = "Podraporty",
                    Guid = new UniqueGuid("00000000-9015-0005-0000-000000000000"),
                    Children = new RepxConfig[]
                    {
                        new RepxConfig()
                        {
                            Name = "nagłówek dokumentu handlowego",
                            Guid = new UniqueGuid("00000000-9015-0005-0001-000000000000"),
                            FileName = "NaglowekDokumentuHandlowego2.repx",
                            Version = 23040001
                        },
                        new RepxConfig()
                        {
                            Name = "podpisy",
                            Guid = new UniqueGuid("00000000-9015-0005-0002-000000000000"),
                            FileName = "Podpisy.repx"
                        },
                        new RepxConfig()
                        {
                            Name = "podpisy dokumentu handlowego",
                            Guid = new UniqueGuid("00000000-9015-0005-0003-000000000000"),
                            FileName = "PodpisyDokumentuHandlowego.repx",
                            Version = 20100000
                        },
                        new RepxConfig()
                        {
                            Name = "podpis dokumentu rozliczeniowego",
                            Guid = new UniqueGuid("00000000-9015-0005-0004-000000000000"),
                            FileName = "PodpisyDokumentuRozliczeniowego.repx"
                        }
                    }
                },
                new RepxConfig()
                {
                    Name = "Wzorce użytkownika",
                    Guid = new UniqueGuid("00000000-9015-0006-0000-000000000000"),
                }
            }
        };

        /// <summary>
        /// Threshold set by Initialize; an entry is updated only when this value is less than or
        /// equal to the entry's Version.
        /// </summary>
        internal int Version;

        /// <summary>
        /// Set by UpdateLogin and read by UpdateConfig, so Scan only works after a session has been
        /// assigned here.
        /// </summary>
        internal Session Session;

        /// <summary>
        /// Example: version 23040000 is matched by the entries with Version 23040000 and 23040001,
        /// so the database is updated; version 23040002 is above every Version in the tree, so no
        /// session is opened.
        /// </summary>
        public void Initialize(Login login, int version)
        {
            Version = version;
            if (CoreTools.SelectRecursive(new[] { ConfigRoot }, x => x.Children).Any(cfg => Version <= cfg.Version))
                UpdateLogin(login);
        }

        /// <summary>
        /// The created session is also stored in the Session field before Scan runs, because
        /// UpdateConfig reaches the database through that field.
        /// </summary>
        internal virtual void UpdateLogin(Login login)
        {
            using (var session = Session = login.CreateSession(false, true, nameof(DxConfigurationReportUpdater)))
            {
                using (var t = Session.Logout(true))
                {
                    Scan();
                    // The transaction is committed before Session.Save, so the changes made by
                    // Scan are included in what is saved.
                    t.Commit();
                }
                Session.Save();
            }
        }

        internal void Scan()
        {
            // The root entry is attached under the business module's configuration storage node.
            Scan(ConfigRoot, BusinessModule.ConfigStorageGuid);
        }

        private void Scan(RepxConfig config, Guid parentGuid)
        {
            // Example: ReportName "/stopka" becomes "stopka" and matches only the footer leaf, and
            // only if Version is at most 0, since that entry has no explicit Version.
            if (Version <= config.Version &&
                (ReportName == null || (ReportName.StartsWith("/") ?
                ReportName.Substring(1) : ReportName) == config.Name))
                UpdateConfig(config, parentGuid);
            // Children are scanned even when their parent failed the filter. A parent that passes
            // is handled before its children, so a newly added parent row exists when its children
            // look it up by Guid.
            if (config.Children != null)
                foreach (var child in config.Children)
                    Scan(child, config.Guid);
        }

        private void UpdateConfig(RepxConfig config, Guid parentGuid)
        {
            CfgNode node;
            // Existing nodes are matched by the entry's Guid, so a node that was renamed in the
            // database is renamed back to config.Name.
            if (Session.GetBusiness().CfgNodes.Contains(config.Guid))
            {
                node = Session.GetBusiness().CfgNodes[config.Guid];
                node.Guid = new Guid("f7918bee-cfa2-4c50-b0fe-451f6f572fa2");
                node.Name = config.Name;
                // tymczasowo ustawiamy guida bezpośrednio, bo obiekt ma wyłączony dokument
                node.Guid = config.Guid;
            }
            else
            {
                // The parent is looked up by parentGuid in CfgNodes, so it must already exist in
                // the session, either stored earlier or added earlier in this Scan.
                node = Session.AddRow(new CfgNode
                {
                    Type = config.FileName != null ? CfgNodeType.Leaf : CfgNodeType.Node,
                    Name = config.Name,
                    Parent = Session.GetBusiness().CfgNodes[parentGuid],
                    Guid = config.Guid,
                });
            }
            // jesli obiekt jest typu plikowego, to aktualzizujemy plik
            if (config.FileName != null)
            {
                // Only the first attribute is reused; if the node has none, a new attribute is
                // added, so each leaf ends up with at least one attribute.
                var attribute = node.Attributes.GetFirst() ?? Session.AddRow(new CfgAttribute
                {
                    Node = node,
                });
                attribute.Type = AttributeType.Embedded;
                // Example: the footer leaf gets the value "!Stopka.repx".
                attribute.Value = "!" + config.FileName;
            }
        }

        /// <summary>
        /// Example: "XtraReports/Stopki/stopka" matches the root, then "Stopki" among its children,
        /// then returns the "stopka" leaf; '\\' works as a separator too.
        /// </summary>
        internal static RepxConfig Find(string path)
        {
            return Find(ConfigRoot, path);
        }

        private static RepxConfig Find(RepxConfig config, string path)
        {
            // The name test is case-sensitive and uses string.StartsWith, so "xtrareports/..."
            // does not match the root.
            if (!path.StartsWith(config.Name))
                return null;
            if (path.Length == config.Name.Length)
                return config;
            // Rejects a path that only shares a prefix with the name, for example "XtraReportsX",
            // where the next character is not a separator.
            if (!DbPath.IsSeparator(path[config.Name.Length]))
                return null;
            // When path text remains after the name but the entry has no children, the path does
            // not resolve. A trailing separator leaves an empty remainder that no child name
            // matches.
            return config.Children != null ? Find(config.Children, path.Substring(config.Name.Length + 1)) : null;
        }

        private static RepxConfig Find(RepxConfig[] configs, string path)
        {
            // Children are tried in array order and the first one that resolves the remaining path
            // wins.
            foreach (var child in configs)
            {
                RepxConfig repxConfig = Find(child, path);
                if (repxConfig != null)
                    return repxConfig;
            }
            return null;
        }

        /// <summary>
        /// One node of the configuration tree. A null FileName makes it a folder node, a null
        /// Children array ends recursion, and an unset Version stays 0.
        /// </summary>
        internal class RepxConfig
        {
            public string Name { get; set; }

            public UniqueGuid Guid { get; set; }

            public int Version { get; set; }

            public string FileName { get; set; }

            public RepxConfig[] Children { get; set; }
        }
    }
}
