/*
 * Runs an action or function through a dispatcher, returning a Task or Task<T>.
 */
using System;
using System.Threading.Tasks;

namespace Gardezo.Platform;

public interface IDispatcher
{
	Task Invoke(Action action);
	Task<T> Invoke<T>(Func<T> func);
}
