/*
 * Carries a total and a loaded count, used for per-series child progress.
 */
using System;

namespace Sycorax.DB
{
    public class LoadingStateArg
        : EventArgs
    {
        public readonly int Total;
        public readonly int Loaded;

        public LoadingStateArg(int total, int loaded)
        {
            this.Total = total;
            this.Loaded = loaded;
        }
    }
}
