/*
 * Contract for a named job with a repeat period and the action it runs.
 */
using System;

namespace LanriZa.Infrastructure.Jobs
{
    public interface IJob
    {
        string Name { get; }

        TimeSpan Period { get; }

        void Action();
    }
}
