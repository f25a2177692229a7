/*
 * Wraps another PlatformDispatcher and forwards every call to it, running each supplied delegate
 * inside a Wrapper or ResultWrapper that catches its exception on the dispatcher thread and keeps
 * it as a NativeDispatcherException. Synchronous and awaited calls rethrow that exception once the
 * inner dispatcher has returned, so callers see the failure with the original exception as its
 * inner exception. Fire-and-forget calls have no caller to rethrow to, so they capture the
 * scheduling call stack and log the failure instead. Thread identity, access checks and frame
 * pushing go straight to the inner dispatcher.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using NationalInstruments.Core;

namespace NationalInstruments.NativeTarget.Runtime
{
	/// <summary>
	/// This <see cref="PlatformDispatcher"/> will convert exceptions to MgError codes
	/// when invocations are made.
	/// </summary>
	public sealed class NativeDispatcher : PlatformDispatcher
	{
		#region Wrapper

		/// <summary>
		/// Runs an action and records any exception instead of letting it escape on the dispatcher
		/// thread; RethrowIfNecessary is meaningful only after the inner dispatcher has run Invoke.
		/// </summary>
		private class Wrapper
		{
			private readonly Action _action;
			/// <summary>
			/// Set only by the BeginInvoke paths; being non-null is what switches failure handling
			/// from later rethrow to immediate logging.
			/// </summary>
			private readonly string _outerStackTrace;
			private Exception _wrappedException;

			public Wrapper(Action action)
			{
				_action = action;
			}

			public Wrapper(Action action, string outerStackTrace)
			{
				_action = action;
				_outerStackTrace = outerStackTrace;
			}

			public void Invoke()
			{
				try
				{
					_action();
				}
				catch (Exception e)
				{
					// No one will call RethrowIfNecessary for queued work, so the error is
					// reported here; the exception's StackTrace then returns the captured
					// scheduling stack rather than the dispatcher frames.
					if (_outerStackTrace != null)
					{
						_wrappedException = new NativeDispatcherException(_outerStackTrace, e);
						Log.ReportError(3364694511u, _wrappedException, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
					}
					else
					{
						_wrappedException = new NativeDispatcherException(e);
					}
				}
			}

			public void RethrowIfNecessary()
			{
				if (_wrappedException != null)
				{
					throw _wrappedException;
				}
			}
		}

		#endregion

		#region ResultWrapper

		/// <summary>
		/// Same capture as Wrapper, plus the delegate's return value; after a failure Result keeps
		/// default(T).
		/// </summary>
		private class ResultWrapper<T>
		{
			private readonly Func<T> _func;
			private Exception _wrappedException;

			public ResultWrapper(Func<T> func)
			{
				_func = func;
			}

			public T Result { get; private set; }

			public void Invoke()
			{
				try
				{
					Result = _func();
				}
				catch (Exception e)
				{
					_wrappedException = new NativeDispatcherException(e);
				}
			}

			public void RethrowIfNecessary()
			{
				if (_wrappedException != null)
				{
					throw _wrappedException;
				}
			}
		}

		#endregion

		/// <summary>
		/// The dispatcher that actually queues and runs work; every override delegates to it.
		/// </summary>
		private readonly PlatformDispatcher _dispatcher;

		public NativeDispatcher(PlatformDispatcher dispatcher)
		{
			_dispatcher = dispatcher;
		}

		/// <summary>
		/// Async invokes the specified action and automatically coverts any exception into an MgError code
		/// </summary>
		/// <param name="nativeMethod">The name of the native method being invoked as part of the async operation.</param>
		/// <param name="isValid">The "isValid" chekc for this async operation.</param>
		/// <param name="func">The action to invoke.</param>
		public void BeginInvokeLogMgErr(string nativeMethod, CheckAsyncOperationValid isValid, Func<MgErr> func)
		{
			// The delegate's MgErr result is passed to ThrowIfError with the native method name,
			// so a failure turns into an exception that the wrapper then catches and logs.
			base.BeginInvoke(isValid, () => func().ThrowIfError(nativeMethod), "BeginInvokeLogMgErr");
		}

		/// <summary>
		/// Invokes the specified action, if necessary (i.e., if not on the UI thread), and automatically coverts any exception into an MgError code
		/// </summary>
		/// <param name="nativeMethod">The name of the native method being invoked as part of the async operation.</param>
		/// <param name="isValid">The "isValid" chekc for this async operation.</param>
		/// <param name="func">The action to invoke.</param>
		public void BeginInvokeIfNecessaryLogMgErr(string nativeMethod, CheckAsyncOperationValid isValid, Func<MgErr> func)
		{
			BeginInvokeIfNecessary(isValid, () => func().ThrowIfError(nativeMethod), "BeginInvokeIfNecessaryLogMgErr");
		}

		public override int ManagedThreadId
		{
			get { return _dispatcher.ManagedThreadId; }
		}

		public override void BeginInvoke(PlatformDispatcherPriority priority, CheckAsyncOperationValid isValid, Action action, [CallerMemberName] string description = "")
		{
			// Environment.StackTrace is read here on the calling thread, before queueing, so the
			// logged trace shows who scheduled the work.
			var wrapper = new Wrapper(action, Environment.StackTrace);
			_dispatcher.BeginInvoke(priority, isValid, wrapper.Invoke, description);
		}

		public override async Task InvokeAsync(
			PlatformDispatcherPriority priority, CheckAsyncOperationValid isValid,
			Action action, CancellationToken cancellationToken, [CallerMemberName] string description = "")
		{
			var wrapper = new Wrapper(action);
			// Awaiting the inner dispatcher first guarantees wrapper.Invoke has finished before
			// the stored exception is checked.
			await _dispatcher.InvokeAsync(priority, isValid, wrapper.Invoke, cancellationToken, description);
			wrapper.RethrowIfNecessary();
		}

		public override async Task<T> InvokeAsync<T>(
			PlatformDispatcherPriority priority, CheckAsyncOperationValid isValid,
			Func<T> func, CancellationToken cancellationToken, [CallerMemberName] string description = "")
		{
			var wrapper = new ResultWrapper<T>(func);
			await _dispatcher.InvokeAsync(priority, isValid, wrapper.Invoke, cancellationToken, description);
			wrapper.RethrowIfNecessary();
			// Read only after the rethrow check, so a caller never receives the default value from
			// a failed call.
			return wrapper.Result;
		}

		public override void Invoke(Action action, [CallerMemberName] string description = "")
		{
			var wrapper = new Wrapper(action);
			_dispatcher.Invoke(wrapper.Invoke, description);
			wrapper.RethrowIfNecessary();
		}

		public override void Invoke(PlatformDispatcherPriority priority, Action action, [CallerMemberName] string description = "")
		{
			var wrapper = new Wrapper(action);
			_dispatcher.Invoke(priority, wrapper.Invoke, description);
			wrapper.RethrowIfNecessary();
		}

		public override Object Invoke(CheckAsyncOperationValid isValid, Delegate method, params object[] args)
		{
			// DynamicInvoke wraps a target's exception in TargetInvocationException, so that
			// becomes the inner exception here; the cast through Action selects the Delegate
			// overload of Invoke.
			var wrapper = new ResultWrapper<object>(() => method.DynamicInvoke(args));
			_dispatcher.Invoke(isValid, (Delegate)(Action)wrapper.Invoke);
			wrapper.RethrowIfNecessary();
			return wrapper.Result;
		}

		public override void BeginInvokeIfNecessary(CheckAsyncOperationValid isValid, Action action, [CallerMemberName] string description = "")
		{
			// Same stack capture as BeginInvoke; nothing is rethrown because the caller does not
			// wait for the action.
			var wrapper = new Wrapper(action, Environment.StackTrace);
			_dispatcher.BeginInvokeIfNecessary(isValid, wrapper.Invoke, description);
		}

		public override void BeginInvokeIfNecessary(PlatformDispatcherPriority priority, CheckAsyncOperationValid isValid, Action action, [CallerMemberName] string description = "")
		{
			var wrapper = new Wrapper(action, Environment.StackTrace);
			_dispatcher.BeginInvokeIfNecessary(priority, isValid, wrapper.Invoke, description);
		}

		public override void BeginInvokeIfNecessary(AsyncTaskPriority priority, CheckAsyncOperationValid isValid, Action action, [CallerMemberName] string description = "")
		{
			var wrapper = new Wrapper(action, Environment.StackTrace);
			_dispatcher.BeginInvokeIfNecessary(priority, isValid, wrapper.Invoke, description);
		}

		public override void InvokeIfNecessary(CheckAsyncOperationValid isValid, Action action, [CallerMemberName] string description = "")
		{
			var wrapper = new Wrapper(action);
			_dispatcher.InvokeIfNecessary(isValid, wrapper.Invoke, description);
			wrapper.RethrowIfNecessary();
		}

		public override Object InvokeIfNecessary(CheckAsyncOperationValid isValid, Delegate method, params object[] args)
		{
			var wrapper = new ResultWrapper<object>(() => method.DynamicInvoke(args));
			// Wrapper.Invoke is passed as an Action with a fixed description, and the return value
			// of method comes back through wrapper.Result.
			_dispatcher.InvokeIfNecessary(isValid, wrapper.Invoke, "InvokeIfNecessary");
			wrapper.RethrowIfNecessary();
			return wrapper.Result;
		}

		public override void InvokeIfNecessary(PlatformDispatcherPriority priority, Action action, [CallerMemberName] string description = "")
		{
			var wrapper = new Wrapper(action);
			_dispatcher.InvokeIfNecessary(priority, wrapper.Invoke, description);
			wrapper.RethrowIfNecessary();
		}

		public override bool CheckAccess()
		{
			return _dispatcher.CheckAccess();
		}

		public override void PushFrame(DispatcherFrame frame)
		{
			_dispatcher.PushFrame(frame);
		}
	}
}
