// The engine's part of the start: a GameObject holding Server, and the frame loop about 60 times a second until stopped.
using System.Threading;
using Room;
using UnityEngine;

_ = new GameObject("Server").AddComponent<Server>();
while (true)
{
    EngineLoop.RunFrame();
    Thread.Sleep(16);
}
