using System;
using System.IO;
using GangBeastsAI.Example;

namespace GangBeastsAI.Tests
{
    /// <summary>
    /// One example host in a fresh folder, with the console captured and the engine's random seeded, so
    /// each test starts from a new game and its own preferences file.
    /// </summary>
    public sealed class Session : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _out = new StringWriter();
        public readonly string Dir;
        public readonly Host Host;

        public Session(string dir = null, bool ragdollPlayer = false)
        {
            Dir = dir ?? Directory.CreateTempSubdirectory("gb-").FullName;
            Console.SetOut(_out);
            UnityEngine.Random.InitState(7);
            Host = new Host(Dir, ragdollPlayer);
        }

        /// <summary>Runs the lines as host commands and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            int start = _out.GetStringBuilder().Length;
            foreach (var line in lines) Host.Run(line);
            return _out.ToString().Substring(start);
        }

        public string Output => _out.ToString();

        public GangBeastBrain Beast(int n) => Host.Beast(n);

        public void Dispose() => Console.SetOut(_console);
    }
}
