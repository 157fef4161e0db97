// Plays the mod loader and the game for one player around SweepersHeaven: `host PORT`, `join PORT`
// (on localhost) or `vanilla PORT` (a host without the plugin), then one action a line on standard input.
using System.Collections.Concurrent;

var store = new Store(args[0], int.Parse(args[1]));
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string? line; (line = Console.ReadLine()) is not null;) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();
while (!lines.IsCompleted || store.Busy)
{
    store.Frame();
    Thread.Sleep(15);
    if (!store.Busy && lines.TryTake(out var line) && !store.Run(line.Trim())) break;
}
