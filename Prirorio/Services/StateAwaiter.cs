/*
 * Lets a caller wait until a predicate holds for every machine. Check applies it to all machines
 * (true for an empty set), Complete resolves the wait once, and Wait throws TimeoutException if
 * completion does not come within the given milliseconds. Repeated Complete calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prirorio.Model;

namespace Prirorio.Services
{
    public class StateAwaiter
    {
        private readonly Func<Machine, bool> _predicate;
        private readonly TaskCompletionSource<object> _awaiter = new TaskCompletionSource<object>();

        public StateAwaiter(Func<Machine, bool> predicate)
        {
            _predicate = predicate;
        }

        public bool Check(IEnumerable<Machine> machines)
        {
            return machines.All(_predicate);
        }

        public void Complete()
        {
            _awaiter.TrySetResult(null);
        }

        public async Task Wait(int timeout)
        {
            var timeoutTask = Task.Delay(timeout);
            var task = _awaiter.Task;

            var finished = await Task.WhenAny(task, timeoutTask);
            if (finished == timeoutTask)
            {
                throw new TimeoutException();
            }
        }
    }
}
