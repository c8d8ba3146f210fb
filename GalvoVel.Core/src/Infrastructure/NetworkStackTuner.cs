using GalvoVel.Core.Models;

namespace GalvoVel.Core.Infrastructure;

public static class NetworkStackTuner
{
    /// <summary>Çok sayıda eşzamanlı röle için thread pool alt sınırını yükseltir.</summary>
    public static void Apply(ProductionSettings production)
    {
        if (production.MinThreadPoolThreads <= 0) return;
        ThreadPool.GetMinThreads(out var worker, out var io);
        ThreadPool.SetMinThreads(Math.Max(worker, production.MinThreadPoolThreads), Math.Max(io, production.MinThreadPoolThreads));
    }
}
