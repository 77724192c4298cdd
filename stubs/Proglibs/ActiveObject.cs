// Stand-in for the host's active-object library: each active object runs the work scheduled on
// it in order on one background worker thread.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.AO
{
    public interface IInner<T>
    {
        T Value { get; }
    }

    /// <summary>
    /// An object owned by one active object; its Value is only to be used from scheduled work.
    /// </summary>
    public class Inner<T> : IInner<T>
    {
        public Inner(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public interface IActiveObject
    {
        Task Schedule(Action action);
        Task<T> Schedule<T>(Func<T> function);
        Inner<T> CreateInner<T>(T value);
    }

    public static class ActiveObjectFactory
    {
        public static IActiveObject CreateActiveObject()
        {
            return new ActiveObject();
        }

        private sealed class ActiveObject : IActiveObject
        {
            private readonly BlockingCollection<Action> mWork = new BlockingCollection<Action>();

            public ActiveObject()
            {
                var worker = new Thread(() =>
                {
                    foreach (var work in mWork.GetConsumingEnumerable())
                    {
                        work();
                    }
                });
                worker.IsBackground = true;
                worker.Start();
            }

            public Task Schedule(Action action)
            {
                return Schedule<object>(() =>
                {
                    action();
                    return null;
                });
            }

            public Task<T> Schedule<T>(Func<T> function)
            {
                var completion = new TaskCompletionSource<T>();
                mWork.Add(() =>
                {
                    try
                    {
                        completion.SetResult(function());
                    }
                    catch (Exception e)
                    {
                        completion.SetException(e);
                    }
                });
                return completion.Task;
            }

            public Inner<T> CreateInner<T>(T value)
            {
                return new Inner<T>(value);
            }
        }
    }
}
