using System;
using System.Collections;
using UnityEngine;

namespace Room
{
    public static class CoroutineManager
    {
        /// <summary>Runs the action once, that many seconds of game time later, as a coroutine of the server.</summary>
        public static void InvokeMethod(Action action, float seconds)
        {
            _ = Server.Instance.StartCoroutine(Invoke(action, seconds));
        }

        private static IEnumerator Invoke(Action action, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            action();
        }
    }
}
