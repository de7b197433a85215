using System;
using System.Net;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Wait
    {
        /// <summary>Polls the condition for up to ten seconds.</summary>
        public static bool For(Func<bool> condition, int ms = 10000)
        {
            for (int waited = 0; waited < ms; waited += 50)
            {
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            return condition();
        }
    }
}
