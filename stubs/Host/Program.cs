/*
 * Example host (a stand-in for the game with BepInEx). Start a dedicated world with
 *   ExampleHost server [--world NAME] [--seed N] [--port 2456]
 * and a player's game with
 *   ExampleHost client NAME [--port 2456]
 * A client reads commands from standard input; type help for the list.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

internal static class Program
{
    private const string Help = "move X Z | pin add X Z LABEL | pin remove LABEL | inventory | die | kill creature [NAME] | kill boss [NAME] | quit";

    private static int Main(string[] args)
    {
        string Option(string name, string fallback)
        {
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
        }

        int port = int.Parse(Option("--port", "2456"), CultureInfo.InvariantCulture);
        string folder = Directory.GetCurrentDirectory();
        var commands = new ConcurrentQueue<string>();
        bool stop = false;
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop = true; };
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                commands.Enqueue(line);
            commands.Enqueue(null);
        }) { IsBackground = true }.Start();

        HostedGame game;
        bool server = args.Length > 0 && args[0] == "server";
        if (server)
        {
            game = HostedGame.StartServer(folder, Option("--world", "Dedicated"), int.Parse(Option("--seed", "1234567"), CultureInfo.InvariantCulture), port);
            Console.WriteLine($"Server running; players join on 127.0.0.1:{port}. Type quit or press Ctrl+C to stop.");
        }
        else if (args.Length > 1 && args[0] == "client")
        {
            try
            {
                game = HostedGame.StartClient(folder, args[1], port);
            }
            catch (Exception exception) when (exception is InvalidOperationException || exception is System.Net.Sockets.SocketException)
            {
                Console.WriteLine("Could not join: " + exception.Message);
                return 1;
            }
            Console.WriteLine($"Joined as {args[1]}. Commands: {Help}");
        }
        else
        {
            Console.WriteLine("Usage: ExampleHost server [--world NAME] [--seed N] [--port 2456] | ExampleHost client NAME [--port 2456]");
            return 2;
        }

        while (!stop)
        {
            while (commands.TryDequeue(out string line))
            {
                // A server keeps running when its input ends, as when started in the background.
                if (line == null ? !server : line.Trim() == "quit")
                    stop = true;
                else if (!server && line != null)
                    Run(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            game.Frame();
            Thread.Sleep(20);
        }
        game.Stop();
        return 0;
    }

    private static void Run(string[] words)
    {
        var player = Player.m_localPlayer;
        float Number(int at) => float.Parse(words[at], CultureInfo.InvariantCulture);
        string Rest(int from, string fallback) => words.Length > from ? string.Join(" ", words.Skip(from)) : fallback;
        try
        {
            switch (words.FirstOrDefault())
            {
                case "move":
                    player.transform.position = new Vector3(Number(1), 0f, Number(2));
                    Console.WriteLine("At " + player.transform.position);
                    break;
                case "pin" when words.Length > 4 && words[1] == "add":
                    Minimap.instance.AddPin(new Vector3(Number(2), 0f, Number(3)), Rest(4, string.Empty));
                    Console.WriteLine("Pin added.");
                    break;
                case "pin" when words.Length > 2 && words[1] == "remove":
                    Console.WriteLine(Minimap.instance.RemovePin(Rest(2, string.Empty)) ? "Pin removed." : "No such pin.");
                    break;
                case "inventory":
                    foreach (var item in player.GetInventory().GetAllItems())
                        Console.WriteLine($"  {item.m_stack} x {Localization.instance.Localize(item.m_shared.m_name)} (quality {item.m_quality})");
                    Console.WriteLine("Inventory listed.");
                    break;
                case "die":
                    player.Damage(new HitData(null, 10000f));
                    HostedGame.Spawn(player.m_name);
                    Console.WriteLine("Respawned.");
                    break;
                case "kill" when words.Length > 1 && (words[1] == "creature" || words[1] == "boss"):
                    bool boss = words[1] == "boss";
                    var target = new GameObject("creature").AddComponent<Character>();
                    target.m_name = Rest(2, boss ? "Eikthyr" : "Greydwarf");
                    target.m_boss = boss;
                    target.transform.position = player.transform.position;
                    target.Damage(new HitData(player, 10000f));
                    break;
                default:
                    Console.WriteLine("Commands: " + Help);
                    break;
            }
        }
        catch (FormatException)
        {
            Console.WriteLine("Commands: " + Help);
        }
    }
}
