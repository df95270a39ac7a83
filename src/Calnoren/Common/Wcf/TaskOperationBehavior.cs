/*
 * Apply rewrites a contract before its host opens. For each operation whose synchronous method
 * returns a Task, it sets the reply's return type and attaches a behavior that swaps in an invoker
 * when the dispatcher is built. The invoker calls the method by reflection, blocks on the task,
 * and hands back Task<T>.Result or null, so the dispatcher only ever sees a synchronous call.
 * Operations returning anything else are left untouched.
 */
using System;
using System.Reflection;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading.Tasks;

namespace Calnoren.Common.Wcf
{
    /// <summary>
    /// Lets Mono's dispatcher run Task-returning operations: the reply's return part gets the task's
    /// result type (none for a plain Task) and the invoker waits for the task synchronously. A
    /// failure is rethrown wrapped in TargetInvocationException, the only exception Mono's
    /// synchronous dispatch turns into a fault (it then asks the error handlers).
    /// </summary>
    public sealed class TaskOperationBehavior : IOperationBehavior
    {
        /// <summary>
        /// The contract method the invoker will call, captured in Apply so ApplyDispatchBehavior
        /// needs no lookup.
        /// </summary>
        private readonly MethodInfo _method;

        private TaskOperationBehavior(MethodInfo method)
        {
            _method = method;
        }

        /// <summary>Fixes every Task-returning operation of the contract; call before the host opens.</summary>
        public static void Apply(ContractDescription contract)
        {
            foreach (var operation in contract.Operations)
            {
                var method = operation.SyncMethod;
                // Operations that have no synchronous method, or whose return type is not a Task,
                // are skipped.
                if (method == null || !typeof(Task).IsAssignableFrom(method.ReturnType))
                {
                    continue;
                }

                // Example: Task<int> gives int, so the reply carries an int. A plain Task gives
                // null, and the reply's return part becomes void.
                var resultType = GetResultType(method.ReturnType);
                foreach (var message in operation.Messages)
                {
                    // Only the output message carries the return value. Input messages, and
                    // replies without a return part, are left as they are.
                    if (message.Direction == MessageDirection.Output && message.Body.ReturnValue != null)
                    {
                        message.Body.ReturnValue.Type = resultType ?? typeof(void);
                    }
                }
                // Added per operation, so each one gets an invoker bound to its own method.
                operation.Behaviors.Add(new TaskOperationBehavior(method));
            }
        }

        private static Type GetResultType(Type taskType)
        {
            // Only a constructed Task<T> counts. A plain Task, or any other type, yields null.
            return taskType.IsGenericType && taskType.GetGenericTypeDefinition() == typeof(Task<>)
                ? taskType.GetGenericArguments()[0]
                : null;
        }

        public void Validate(OperationDescription operationDescription)
        {
        }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            // Runs when the host builds its dispatch runtime, which is why Apply must add the
            // behavior before the host opens.
            dispatchOperation.Invoker = new SynchronousTaskInvoker(_method);
        }

        private sealed class SynchronousTaskInvoker : IOperationInvoker
        {
            private readonly MethodInfo _method;
            private readonly PropertyInfo _result;

            public SynchronousTaskInvoker(MethodInfo method)
            {
                _method = method;
                // Only Task<T> has the Result property read here. For a plain Task this stays
                // null, and Invoke returns null.
                _result = GetResultType(method.ReturnType) != null ? method.ReturnType.GetProperty("Result") : null;
            }

            public bool IsSynchronous => true;

            /// <summary>
            /// One slot per method parameter, which the formatter fills before Invoke.
            /// </summary>
            public object[] AllocateInputs() => new object[_method.GetParameters().Length];

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                // No out or ref values are ever passed back, so the outputs array is empty.
                outputs = new object[0];
                // A synchronous throw already arrives as TargetInvocationException.
                var task = (Task) _method.Invoke(instance, inputs);
                try
                {
                    // GetAwaiter().GetResult() blocks until the task completes and throws the
                    // task's own exception rather than an AggregateException. The wrapped
                    // exception is therefore the operation's error itself, and a canceled task
                    // surfaces as OperationCanceledException wrapped the same way.
                    task.GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    throw new TargetInvocationException(ex);
                }
                // The task has completed by now, so reading Result does not block.
                return _result?.GetValue(task);
            }

            /// <summary>
            /// The dispatcher does not take this path, because IsSynchronous is true.
            /// </summary>
            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
                => throw new NotSupportedException();

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
                => throw new NotSupportedException();
        }
    }
}
