// Stand-in for the phone's scheduled actions (Microsoft.Phone.Scheduler): the service
// keeps the tasks the app adds, and LaunchForTest runs the ScheduledTaskAgent declared
// in WMAppManifest.xml with that task, until the agent calls NotifyComplete or Abort.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Microsoft.Phone.Scheduler
{
    public enum AgentExitReason
    {
        None,
        Completed,
        Aborted,
        MemoryQuotaExceeded,
        ExecutionTimeExceeded,
        UnhandledException,
        Terminated,
        Other
    }

    public abstract class ScheduledAction
    {
        protected ScheduledAction(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public abstract class ScheduledTask : ScheduledAction
    {
        protected ScheduledTask(string name)
            : base(name)
        {
        }

        public string Description { get; set; }
        public AgentExitReason LastExitReason { get; internal set; }
    }

    public sealed class PeriodicTask : ScheduledTask
    {
        public PeriodicTask(string name)
            : base(name)
        {
        }
    }

    public sealed class ResourceIntensiveTask : ScheduledTask
    {
        public ResourceIntensiveTask(string name)
            : base(name)
        {
        }
    }

    public abstract class ScheduledTaskAgent : BackgroundAgent
    {
        protected abstract void OnInvoke(ScheduledTask task);

        internal void Invoke(ScheduledTask task)
        {
            OnInvoke(task);
        }
    }

    public static class ScheduledActionService
    {
        private static readonly List<ScheduledAction> actions = new List<ScheduledAction>();

        public static void Add(ScheduledAction action)
        {
            lock (actions)
            {
                if (actions.Any(a => a.Name == action.Name))
                    throw new InvalidOperationException("A scheduled action named " + action.Name + " already exists.");
                actions.Add(action);
            }
        }

        public static ScheduledAction Find(string name)
        {
            lock (actions)
                return actions.FirstOrDefault(a => a.Name == name);
        }

        public static IEnumerable<T> GetActions<T>() where T : ScheduledAction
        {
            lock (actions)
                return actions.OfType<T>().ToList();
        }

        public static void Remove(string name)
        {
            lock (actions)
            {
                if (actions.RemoveAll(a => a.Name == name) == 0)
                    throw new InvalidOperationException("No scheduled action named " + name + " exists.");
            }
        }

        public static void Replace(ScheduledAction action)
        {
            lock (actions)
            {
                actions.RemoveAll(a => a.Name == action.Name);
                actions.Add(action);
            }
        }

        /// <summary>Runs the manifest's scheduled agent with the named task after the delay.</summary>
        public static void LaunchForTest(string name, TimeSpan delay)
        {
            var task = Find(name) as ScheduledTask;
            if (task == null)
                throw new InvalidOperationException("No scheduled task named " + name + " exists.");

            new Thread(() =>
            {
                Thread.Sleep(delay);
                task.LastExitReason = AgentExitReason.None;
                var agent = (ScheduledTaskAgent)AppManifest.CreateAgent("ScheduledTaskAgent");
                agent.Completed += () => task.LastExitReason = agent.Aborted ? AgentExitReason.Aborted : AgentExitReason.Completed;
                // No memory or run-time limit is enforced on the agent here, so LastExitReason
                // never becomes MemoryQuotaExceeded or ExecutionTimeExceeded, which the phone sets
                // when it stops an agent for going over its quota.
                try
                {
                    agent.Invoke(task);
                }
                catch (Exception)
                {
                    task.LastExitReason = AgentExitReason.UnhandledException;
                }
            }) { IsBackground = true, Name = "Scheduled agent" }.Start();
        }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    /// <summary>The phone's network information; the project only imports its namespace.</summary>
    public static class DeviceNetworkInformation
    {
    }
}
