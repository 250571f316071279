/*
 * Queues Outlook COM requests from any thread and runs each one in turn on a single STA worker
 * thread. A request is a function that receives an Outlook application object and returns a result
 * through a task. Read and Open are such functions: they walk the MAPI namespace by late-bound
 * reflection calls. Every COM object they obtain is released in reverse order once the request
 * finishes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Eltero.Desktop
{
    /// <summary>
    /// Runs all Outlook COM work one request at a time on a dedicated STA thread.
    /// </summary>
    internal sealed class OutlookItems : IDisposable
    {
        /// <summary>
        /// Pending requests, each pairing the work with the completion that carries its result or
        /// exception back to the caller.
        /// </summary>
        private readonly BlockingCollection<Tuple<Func<object, object>, TaskCompletionSource<object>>> requests =
            new BlockingCollection<Tuple<Func<object, object>, TaskCompletionSource<object>>>();
        /// <summary>
        /// Set to 1 by the first Dispose, so that later calls do nothing.
        /// </summary>
        private int disposed;

        /// <summary>
        /// Uses Application as the factory, so each request gets a freshly created Outlook
        /// application object.
        /// </summary>
        internal OutlookItems() : this(Application)
        {
        }

        internal OutlookItems(Func<object> create)
        {
            var worker = new Thread(delegate()
            {
                try
                {
                    // Blocks until a request arrives. It ends only after CompleteAdding has been
                    // called and the queue is drained, so requests queued before Dispose still
                    // run.
                    foreach (var request in requests.GetConsumingEnumerable())
                    {
                        object application = null;
                        try
                        {
                            // Errors from creating the application and errors from the work both
                            // end up on that request's task. The loop then continues with the next
                            // request.
                            application = create();
                            // The work runs on this thread, so every COM call it makes stays on
                            // the STA apartment.
                            request.Item2.SetResult(request.Item1(application));
                        }
                        catch (Exception exception) { request.Item2.SetException(exception); }
                        finally { Release(application); }
                    }
                }
                finally { requests.Dispose(); }
            })
            { IsBackground = true };
            // This must be set before Start. The background flag keeps the thread from holding the
            // process open.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        public void Dispose()
        {
            // After CompleteAdding, any further Run throws from BlockingCollection.Add instead of
            // queuing work.
            if (Interlocked.Exchange(ref disposed, 1) == 0) { requests.CompleteAdding(); }
        }

        private static void Release(object value)
        {
            // Decrements the runtime callable wrapper's reference count now, instead of leaving
            // the Outlook object alive until garbage collection. Null and non-COM values are
            // ignored.
            if (value != null && Marshal.IsComObject(value)) { Marshal.ReleaseComObject(value); }
        }

        internal Task<object> Run(Func<object, object> work)
        {
            // With asynchronous continuations, code awaiting the task never runs on the worker
            // thread, so it cannot stall the queue.
            var completion = new TaskCompletionSource<object>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            requests.Add(Tuple.Create(work, completion));
            return completion.Task;
        }

        private static object Application()
        {
            var type = Type.GetTypeFromProgID("Outlook.Application");
            // A null type means the ProgID is not registered, so no instance can be created.
            if (type == null)
            {
                throw new InvalidOperationException(
                    "Outlook (klassisch) ist auf diesem Gerät nicht installiert.");
            }
            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Returns at most count rows, each holding "id" plus one entry per name in fields. If
        /// count is zero or negative, the list is empty.
        /// </summary>
        internal static object Read(
            object outlook, int folder, int count, string[] fields,
            string sort = null, bool descending = false, string filter = null,
            bool recurrences = false)
        {
            object session = null;
            object container = null;
            object items = null;
            object filtered = null;
            try
            {
                session = outlook.GetType().InvokeMember(
                    "GetNamespace", System.Reflection.BindingFlags.InvokeMethod,
                    null, outlook, new object[] { "MAPI" });
                container = session.GetType().InvokeMember(
                    "GetDefaultFolder",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null, session, new object[] { folder });
                items = container.GetType().InvokeMember(
                    "Items", System.Reflection.BindingFlags.GetProperty,
                    null, container, new object[0]);
                // Sorting and the recurrence setting are applied to items before Restrict, so the
                // filtered view comes from the already configured collection.
                if (!string.IsNullOrEmpty(sort))
                {
                    items.GetType().InvokeMember(
                        "Sort", System.Reflection.BindingFlags.InvokeMethod,
                        null, items, new object[] { sort, descending });
                }
                if (recurrences)
                {
                    items.GetType().InvokeMember(
                        "IncludeRecurrences",
                        System.Reflection.BindingFlags.SetProperty,
                        null, items, new object[] { true });
                }
                if (!string.IsNullOrEmpty(filter))
                {
                    filtered = items.GetType().InvokeMember(
                        "Restrict",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null, items, new object[] { filter });
                }
                // Without a filter, the unrestricted collection is enumerated directly.
                var view = filtered ?? items;
                var result = new List<Dictionary<string, object>>();
                // The first pass calls GetFirst and later passes call GetNext. For example, count
                // 3 gives GetFirst, GetNext, GetNext. Because of this limit, an expanded recurring
                // series cannot make the loop run without end.
                for (int i = 0; i < count; i++)
                {
                    var item = i == 0
                        ? view.GetType().InvokeMember(
                            "GetFirst", System.Reflection.BindingFlags.InvokeMethod,
                            null, view, new object[0])
                        : view.GetType().InvokeMember(
                            "GetNext", System.Reflection.BindingFlags.InvokeMethod,
                            null, view, new object[0]);
                    // A null item means the collection is exhausted before count is reached.
                    if (item == null) { break; }
                    try
                    {
                        var row = new Dictionary<string, object> {
                            { "id", (string)item.GetType().InvokeMember(
                                "EntryID", System.Reflection.BindingFlags.GetProperty,
                                null, item, new object[0]) }
                        };
                        // If a field is also named "id", it overwrites the EntryID value, and
                        // repeated field names write to the same key.
                        foreach (var field in fields)
                        {
                            row[field] = Value(item, field);
                        }
                        result.Add(row);
                    }
                    finally { Release(item); }
                }
                return result;
            }
            finally
            {
                Release(filtered);
                Release(items);
                Release(container);
                Release(session);
            }
        }

        /// <summary>
        /// Looks up the item by its EntryID and shows it in Outlook. If the ID is unknown or the
        /// display fails, the COM call throws, and the exception reaches the caller's task.
        /// </summary>
        internal static object Open(object outlook, string id)
        {
            object session = null;
            object item = null;
            try
            {
                session = outlook.GetType().InvokeMember(
                    "GetNamespace", System.Reflection.BindingFlags.InvokeMethod,
                    null, outlook, new object[] { "MAPI" });
                item = session.GetType().InvokeMember(
                    "GetItemFromID",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null, session, new object[] { id });
                item.GetType().InvokeMember(
                    "Display", System.Reflection.BindingFlags.InvokeMethod,
                    null, item, new object[0]);
                // Returns an object so that the method fits the Func<object, object> shape used by
                // Run.
                return new { ok = true };
            }
            finally { Release(item); Release(session); }
        }

        /// <summary>
        /// Reads one property by name. A missing member or either of the two COM error codes below
        /// yields null, so that one unknown field does not fail the whole row.
        /// </summary>
        private static object Value(object item, string field)
        {
            object value;
            try
            {
                value = item.GetType().InvokeMember(
                    field, System.Reflection.BindingFlags.GetProperty,
                    null, item, new object[0]);
            }
            catch (MissingMemberException) { return null; }
            catch (COMException exception)
            {
                if (exception.ErrorCode == unchecked((int)0x80020006) ||
                    exception.ErrorCode == unchecked((int)0x80020003)) { return null; }
                // Any other COM error propagates, which aborts Read and faults the request.
                throw;
            }
            if (value is DateTime)
            {
                // The DateTime is wrapped with an offset and written in the round-trip "o" format,
                // so the string carries both the time and its UTC offset.
                return new DateTimeOffset((DateTime)value).ToString("o");
            }
            return value;
        }

    }
}
