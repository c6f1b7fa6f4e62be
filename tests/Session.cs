using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PartyPlus.Tests
{
    /// <summary>The example's host with the plugin loaded in a fresh config folder, its output captured.</summary>
    public sealed class Session : IDisposable
    {
        private readonly TextWriter _console = System.Console.Out;
        private readonly StringWriter _out = new StringWriter();
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "partyplus-tests", Guid.NewGuid().ToString("N"));
        public readonly Host Host;

        /// <summary>cfg: lines of the plugin's .cfg file written before the start.</summary>
        public Session(string cfg = null, params string[] commands)
        {
            if (cfg != null)
            {
                Directory.CreateDirectory(ConfigDir);
                File.WriteAllText(CfgPath, cfg);
            }
            System.Console.SetOut(_out);
            Host = new Host(ConfigDir);
            Run(commands);
        }

        public string CfgPath => Path.Combine(ConfigDir, "com.yourname.partyplus.cfg");
        public string Output => _out.ToString();

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            int from = _out.GetStringBuilder().Length;
            foreach (string c in commands) Host.Run(c);
            return _out.ToString().Substring(from);
        }

        /// <summary>Clicks the first control with this text, after the text <paramref name="after"/> when given.</summary>
        public string Click(string text, string after = null)
        {
            var record = Engine.Record.ToList();
            int from = after == null ? 0 : record.FindIndex(d => d.Text == after);
            return Run("click " + record.Skip(from).First(d => d.Control >= 0 && d.Text == text).Control);
        }

        /// <summary>Control numbers of the last screen's sliders, in order.</summary>
        public int Slider(int n) => Engine.Record.Where(d => d.Kind == "slider").ElementAt(n).Control;

        public static Player Body(string name) => Player.GetAllPlayers().First(p => p.GetPlayerName() == name);

        public void Dispose()
        {
            if (!Directory.Exists(ConfigDir)) return;
            Host.Dispose();
            foreach (KeyCode key in Enum.GetValues<KeyCode>()) Engine.Release(key);
            global::Console.m_visible = TextInput.m_visible = Menu.m_visible = InventoryGui.m_visible = StoreGui.m_visible = Minimap.m_open = false;
            System.Console.SetOut(_console);
            Directory.Delete(ConfigDir, true);
        }
    }
}
