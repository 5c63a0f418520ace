// The start: stands in for the game starting with the mod loader. It loads the plug-in DLLs named on the
// command line, runs the game's load, then echoes each line of standard input, submits it to the game
// console and runs frames until no coroutine is left. At the end of input the plug-ins are destroyed.
using RoR2;
using UnityEngine;

RoR2Application.Load(args);
string line;
while ((line = System.Console.ReadLine()) != null)
{
    System.Console.WriteLine("> " + line);
    RoR2.Console.Submit(line);
    Engine.RunFrames();
}
RoR2Application.Quit();
