// Stands in for "UNICORN Instrument Server.exe", the UNICORN process that hosts the plug-ins: it runs a simulated
// instrument server with one system (UNICORN.HostApi), composes the IUNICORNPlugin exports of the plug-in folders by
// contract name (MEF), calls Initialize and, at exit, Dispose. Its file version is the UNICORN version it stands for.
// Commands on stdin drive the simulated instrument, ask the Extended API a plug-in registered, and show and click the
// Administration menu that the plug-ins' GUI overrides make ("help" lists them).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using GE.Healthcare.UNICORN.Common.Data;
using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using GE.Healthcare.UNICORN.PluginAPI;
using InstrumentSimulation;

namespace UNICORNHost
{
    internal static class Program
    {
        private const string Usage = "usage: mono \"UNICORN Instrument Server.exe\" [-c \"<command>\"]... <plug-in folder>...";

        private const string Help = @"commands:
  state <SystemState>             set the system state
  run <method> | manual [name]    start a method run or a manual run
  end                             end the run
  curve <curve id> <value>...     add points to a curve of the run
  flow <ml/min>                   set the flow the curve volumes grow with
  set <data id> <value|text>      set a run or picture data value
  alert <Warning|Alarm|Error> <text> | error <text> | unicornerror <text> | ack
  connect <user> [computer] [status] | disconnect <user>
  db on|off | available on|off    database link, instrument availability
  audit <groupname> <time>        add an audit trail entry (time: ISO, now, today, today-3, now-0.5 ...)
  setting <identifier> <user> [<value>]   set (the rest of the line, as it is) or show a user setting
  menu | click <item>             show the Administration menu, click one of its items (opens its dialog)
  ask <Extended API method> [args...]   e.g. ask GetUtilizationData today-3 now Daily
  sleep <seconds> | log | help | quit
-c ""<command>"" runs a command before the plug-ins start (e.g. audit entries of earlier days).";

        private static readonly string[] sContracts = { "InstrumentServer_1.0", "PDC_1.0", "Administration_1.0" };
        private static readonly List<string> sFolders = new List<string>();
        private static InstrumentServer sServer;
        private static SimulatedInstrument sInstrument;
        private static object sExtendedAPI;
        private static Type sExtendedAPIType;
        private static ToolStripMenuItem sAdministrationMenu;

        [STAThread]
        private static int Main(string[] args)
        {
            var commands = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-c" && i + 1 < args.Length)
                {
                    commands.Add(args[++i]);
                }
                else
                {
                    sFolders.Add(Path.GetFullPath(args[i]));
                }
            }

            if (sFolders.Count == 0 || !sFolders.All(Directory.Exists))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var version = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion);
            sInstrument = CreateInstrument();
            sServer = new InstrumentServer(version, sInstrument)
            {
                LogPath = Path.Combine(Path.GetTempPath(), "UNICORN", "Log"),
                SettingsFile = Path.Combine(Path.GetTempPath(), "UNICORN", "UserSettings.xml")
            };
            sServer.Logged += line => Console.WriteLine("UNICORN log: " + line);
            commands.ForEach(Execute);
            sInstrument.StartSession();
            sServer.Publish();
            AppDomain.CurrentDomain.AssemblyResolve += ResolvePluginAssembly;
            Console.WriteLine($"UNICORN {version} instrument server stand-in, system {sInstrument.SystemName}; log in {sServer.LogPath}, user settings in {sServer.SettingsFile}");

            using (var catalog = new AggregateCatalog(sFolders.Select(f => new DirectoryCatalog(f))))
            using (var container = new CompositionContainer(catalog))
            {
                List<IUNICORNPlugin> plugins = sContracts.SelectMany(c => container.GetExportedValues<IUNICORNPlugin>(c)).ToList();
                sServer.Plugins.AddRange(plugins);
                foreach (IUNICORNPlugin plugin in plugins)
                {
                    try
                    {
                        plugin.Initialize();
                        Console.WriteLine($"initialized {plugin.ContractName} plug-in {plugin.PluginName}");
                    }
                    catch (Exception exception)
                    {
                        sServer.Log("Error", plugin.PluginName, "Initialize failed", exception);
                    }
                }

                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    Execute(line);
                }

                plugins.ForEach(p => p.Dispose());
            }

            sInstrument.EndSession();
            Environment.Exit(0); // UNICORN ends its process at exit, whatever threads its plug-ins still run
            return 0;
        }

        private static SimulatedInstrument CreateInstrument()
        {
            var instrument = new SimulatedInstrument("AKTA pure 25")
            {
                SerialNumber = "2954321",
                ConfigurationName = "AKTA pure 25 L",
                StrategyName = "Reg_AKTA_Pure_29",
                StrategyNotes = "Strategy for ÄKTA pure 25 L",
                HasVID = true
            };
            instrument.Curves.Add(new CurveDefinition { Id = 1, CurveNo = 1, Name = "UV 1_280", Unit = "mAU", Decimals = 3 });
            instrument.Curves.Add(new CurveDefinition { Id = 2, CurveNo = 2, Name = "Cond", Unit = "mS/cm", Decimals = 2 });
            instrument.Curves.Add(new CurveDefinition { Id = 3, CurveNo = 3, Name = "System pressure", Unit = "MPa", Decimals = 3, ScanInterval = 2f });
            instrument.Curves.Add(new CurveDefinition { Id = 4, CurveNo = 4, Name = "Fractions", IsAnalog = false });
            instrument.Data.Add(new DataDefinition { Id = 1, Name = "System flow", Unit = "ml/min", Decimals = 2 });
            instrument.Data.Add(new DataDefinition { Id = 2, Name = "UV 1_280", Unit = "mAU", Decimals = 3 });
            instrument.Data.Add(new DataDefinition { Id = 3, Name = "Cond", Unit = "mS/cm", Decimals = 2 });
            instrument.Data.Add(new DataDefinition { Id = 4, Name = "Injection valve", Texts = new[] { "Load", "Inject", "Waste" } });
            instrument.Data.Add(new DataDefinition { Id = 10, Name = "System pressure", Unit = "MPa", Decimals = 3, IsPicture = true });
            instrument.Data.Add(new DataDefinition { Id = 11, Name = "Sample pump", Texts = new[] { "Off", "On" }, IsPicture = true });
            return instrument;
        }

        private static void Execute(string line)
        {
            Match[] matches = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().ToArray();
            string[] words = matches.Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            if (words.Length == 0)
            {
                return;
            }

            string Text(int from) => string.Join(" ", words.Skip(from));
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "state":
                        sInstrument.SetState(Enum.Parse(typeof(SystemState), words[1], true).ToString());
                        break;
                    case "run":
                        sInstrument.StartRun(Text(1), false);
                        break;
                    case "manual":
                        sInstrument.StartRun(words.Length > 1 ? Text(1) : "Manual run", true);
                        break;
                    case "end":
                        sInstrument.EndRun();
                        break;
                    case "curve":
                        sInstrument.AddCurvePoints(int.Parse(words[1]), words.Skip(2).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray());
                        break;
                    case "flow":
                        sInstrument.Flow = float.Parse(words[1], CultureInfo.InvariantCulture);
                        break;
                    case "set":
                        DataDefinition data = sInstrument.Data.First(d => d.Id == int.Parse(words[1]));
                        int index = data.IsAnalog ? -1 : Array.FindIndex(data.Texts, t => t.Equals(words[2], StringComparison.OrdinalIgnoreCase));
                        sInstrument.SetValue(data.Id, data.IsAnalog ? float.Parse(words[2], CultureInfo.InvariantCulture) : (object)(index >= 0 ? index : int.Parse(words[2])));
                        break;
                    case "alert":
                        sInstrument.RaiseAlert(AlertKind.Alert, (int)Enum.Parse(typeof(AlertTypeName), words[1], true), Text(2), false);
                        break;
                    case "error":
                        sInstrument.RaiseAlert(AlertKind.Error, (int)AlertTypeName.Error, Text(1), true);
                        break;
                    case "unicornerror":
                        sInstrument.RaiseAlert(AlertKind.UnicornError, (int)AlertTypeName.Error, Text(1), false);
                        break;
                    case "ack":
                        sInstrument.AcknowledgeAlerts();
                        break;
                    case "connect":
                        sInstrument.Connect(words[1], words.Length > 2 ? words[2] : sInstrument.ComputerName, words.Length > 3 ? Text(3) : "Connected");
                        break;
                    case "disconnect":
                        sInstrument.Disconnect(words[1]);
                        break;
                    case "db":
                        sServer.SetDatabaseAvailable(words[1] == "on");
                        break;
                    case "available":
                        sInstrument.SetAvailable(words[1] == "on");
                        break;
                    case "audit":
                        sInstrument.Audit(words[1], ParseTime(words[2]), Environment.UserName);
                        break;
                    case "setting" when words.Length == 3:
                        Console.WriteLine(sServer.GetUserSetting(words[1], words[2]) ?? "(none)");
                        break;
                    case "setting":
                        sServer.SetUserSetting(words[1], words[2], line.Substring(matches[3].Index).Trim());
                        break;
                    case "menu":
                        Console.WriteLine(AdministrationMenu().Text + ": " + string.Join(", ", AdministrationMenu().DropDownItems.Cast<ToolStripItem>().Select(i => $"{i.Name} \"{i.Text}\"")));
                        break;
                    case "click":
                        AdministrationMenu().DropDownItems.Cast<ToolStripItem>().First(i => i.Name == Text(1) || i.Text == Text(1)).PerformClick();
                        break;
                    case "ask":
                        Ask(words[1], words.Skip(2).ToArray());
                        break;
                    case "sleep":
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                        break;
                    case "log":
                        Console.WriteLine(string.Join(Environment.NewLine, sServer.LogLines));
                        break;
                    default:
                        Console.WriteLine(Help);
                        Console.WriteLine("curves: " + string.Join(", ", sInstrument.Curves.Select(c => $"{c.Id} {c.Name}")));
                        Console.WriteLine("data: " + string.Join(", ", sInstrument.Data.Select(d => $"{d.Id} {d.Name}" + (d.IsAnalog ? "" : $" ({string.Join("/", d.Texts)})"))));
                        break;
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("error: " + (exception.InnerException ?? exception).Message);
            }
        }

        /// <summary>UNICORN's Administration menu with the custom items the plug-ins' GUI overrides name, created by those plug-ins.</summary>
        private static ToolStripMenuItem AdministrationMenu()
        {
            if (sAdministrationMenu == null)
            {
                sAdministrationMenu = new ToolStripMenuItem("Administration");
                foreach (KeyValuePair<string, string> guiOverride in sServer.GuiOverrides)
                {
                    var plugin = sServer.Plugins.OfType<IPluginWithCustomItem<ToolStripMenuItem>>().FirstOrDefault(p => p.PluginName == guiOverride.Key);
                    foreach (XElement item in XDocument.Parse(guiOverride.Value).Descendants("Menu").Where(m => (string)m.Attribute("Name") == "Administration").Elements("CustomItem"))
                    {
                        ToolStripMenuItem menuItem = plugin?.CreateCustomItem((string)item.Attribute("Identifier"));
                        if (menuItem != null)
                        {
                            menuItem.Text = string.IsNullOrEmpty(menuItem.Text) ? (string)item.Attribute("Text") : menuItem.Text;
                            sAdministrationMenu.DropDownItems.Add(menuItem);
                        }
                    }
                }
            }

            return sAdministrationMenu;
        }

        /// <summary>A time: ISO 8601, or now/today with an optional offset in days (today-3, now-0.5).</summary>
        private static DateTime ParseTime(string text)
        {
            Match match = Regex.Match(text, @"^(now|today)([+-][\d.]+)?$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture);
            }

            DateTime time = match.Groups[1].Value.ToLowerInvariant() == "now" ? DateTime.Now : DateTime.Today;
            return match.Groups[2].Success ? time.AddDays(double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)) : time;
        }

        /// <summary>Calls a method of the Extended API (registered by a plug-in as UNICORNExtendedAPIFactory) and prints its answer.</summary>
        private static void Ask(string methodName, string[] args)
        {
            if (sExtendedAPI == null)
            {
                IAPIFactory factory = AbstractAPIFactory.UniqueInstance.GetAPIFactory("UNICORNExtendedAPIFactory")
                                      ?? throw new InvalidOperationException("No plug-in has registered UNICORNExtendedAPIFactory.");
                sExtendedAPIType = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("UNICORNExtendedAPI.IUNICORNExtendedAPI")).First(t => t != null);
                object api = typeof(IAPIFactory).GetMethod("GetAPIImplementation").MakeGenericMethod(sExtendedAPIType).Invoke(factory, null);
                for (int i = 0; i < 300 && !(bool)sExtendedAPIType.GetMethod("IsUNICORNExtensionReady").Invoke(api, null); i++)
                {
                    Thread.Sleep(100);
                }

                sExtendedAPI = api;
                Console.WriteLine($"  (Extended API of {factory.GetType().Assembly.GetName().Name})");
            }

            MethodInfo method = sExtendedAPIType.GetMethods().First(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Length);
            object[] values = method.GetParameters().Select((p, i) => p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, args[i], true)
                : p.ParameterType == typeof(DateTime) ? ParseTime(args[i]) : Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            Print(method.Invoke(sExtendedAPI, values), "  ");
        }

        private static void Print(object value, string indent)
        {
            if (value is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    Console.WriteLine($"{indent}{Format(entry.Key)}:");
                    Print(entry.Value, indent + "  ");
                }
            }
            else if (value is IEnumerable list && !(value is string))
            {
                bool empty = true;
                foreach (object item in list)
                {
                    Print(item, indent + "- ");
                    empty = false;
                }

                Console.Write(empty ? indent + "(none)" + Environment.NewLine : string.Empty);
            }
            else if (value == null || value is string || value.GetType().IsValueType)
            {
                Console.WriteLine(indent + Format(value));
            }
            else
            {
                PropertyInfo[] properties = value.GetType().GetProperties();
                Console.WriteLine(indent + string.Join(", ", properties.Where(p => !IsList(p.PropertyType)).Select(p => $"{p.Name}={Format(p.GetValue(value))}")));
                foreach (PropertyInfo property in properties.Where(p => IsList(p.PropertyType)))
                {
                    Console.WriteLine($"{indent}{property.Name}:");
                    Print(property.GetValue(value), indent.Replace("-", " ") + "  ");
                }
            }
        }

        private static bool IsList(Type type) => typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string);

        private static string Format(object value)
        {
            switch (value)
            {
                case null: return "(null)";
                case DateTime time: return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case DateTimeOffset time: return time.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        /// <summary>Finds the assemblies plug-ins (and the builds they load from sub-folders) depend on: loaded ones first, then the plug-in folders.</summary>
        private static Assembly ResolvePluginAssembly(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                   ?? sFolders.Select(f => Path.Combine(f, name + ".dll")).Where(File.Exists).Select(Assembly.LoadFrom).FirstOrDefault();
        }
    }
}
