// Example host: does the plug-in loader's part and no more. It points the SPT request handler at the
// game server (stand-in), creates a GameObject, adds the plug-in as the loader does, and runs engine frames
// until it is stopped (Ctrl+C).
using System;
using System.Threading;
using Dravanix.Core;
using SPT.Common.Http;
using UnityEngine;

namespace Dravanix.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            RequestHandler.Host = args.Length > 0 ? args[0] : "http://127.0.0.1:6969";
            RequestHandler.SessionId = args.Length > 1 ? args[1] : "session-a";
            var stop = false;
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };

            new GameObject("BepInEx_Manager").AddComponent<DravanixPlugin>();
            while (!stop)
            {
                EngineStub.RunFrame();
                Thread.Sleep(16);
            }
        }
    }
}
