/*
 * Tracks COM references, and adapters that wrap them, on a stack so that a single Dispose call
 * releases them all in reverse order of registration. Add returns its argument unchanged, so
 * creation expressions can be wrapped inline, and the extension methods build on it to register
 * single objects or whole COM collections as they are enumerated. Objects that are neither COM
 * objects nor ICustomAdapter pass through untracked. A failed release is logged and skipped, so
 * the remaining objects are still released.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Skipper.Agent.AddIn.Utils
{
    /// <summary>
    /// Collects COM references for deterministic cleanup via <see cref="Marshal.ReleaseComObject"/>
    /// </summary>
    internal sealed class ComBuilder : IDisposable
    {
        /// <summary>
        /// Last in, first out: when a collection is enumerated, each item is released before its
        /// enumerator, and the enumerator before the collection itself.
        /// </summary>
        private readonly Stack<object> comObjects = new Stack<object>();

        public ComBuilder(params object[] initial)
        {
            // A null params array, as from new ComBuilder(null), means nothing to register; null
            // entries inside a non-null array are dropped by Add.
            if (initial == null)
            {
                return;
            }

            for (int i = 0; i < initial.Length; i++)
            {
                this.Add(initial[i]);
            }
        }

        public T Add<T>(T comObject)
            where T : class
        {
            if (comObject == null)
            {
                return null;
            }

            // Only COM objects and adapters are tracked; any other reference is returned as is and
            // never released.
            if (Marshal.IsComObject(comObject))
            {
                this.comObjects.Push(comObject);
            }
            else if (comObject is ICustomAdapter)
            {
                this.comObjects.Push(comObject);
            }

            return comObject;
        }

        public void Dispose()
        {
            // Popping empties the stack, so calling Dispose a second time does nothing.
            while (this.comObjects.Count > 0)
            {
                object comObject = this.comObjects.Pop();
                if (comObject == null)
                {
                    continue;
                }

                // Each release has its own try block, so one failure cannot leave later objects
                // unreleased.
                try
                {
                    if (Marshal.IsComObject(comObject))
                    {
                        Marshal.ReleaseComObject(comObject);
                    }
                    else if (comObject is ICustomAdapter customAdapter)
                    {
                        // An adapter is released by way of the COM object it wraps, not by itself.
                        object underlyingObject = customAdapter.GetUnderlyingObject();
                        if (underlyingObject != null && Marshal.IsComObject(underlyingObject))
                        {
                            Marshal.ReleaseComObject(underlyingObject);
                        }
                    }
                }
                catch (Exception releaseException)
                {
                    API.Logger?.Warn(releaseException, "Failed to release a COM object through ComBuilder.");
                }
            }
        }
    }

    internal static class ComBuilderExtensions
    {
        /// <summary>
        /// With a null builder the object is returned untracked and the caller owns its release.
        /// </summary>
        public static T WithComCleanup<T>(this T comObject, ComBuilder builder)
            where T : class
        {
            if (builder != null)
            {
                return builder.Add(comObject);
            }

            return comObject;
        }

        /// <summary>
        /// This is an iterator, so nothing is registered until enumeration begins. The builder must
        /// not be null, because Add is called on it without a check.
        /// </summary>
        public static IEnumerable<T> CollectionWithReferences<T>(
            this IEnumerable items,
            ComBuilder builder)
            where T : class
        {
            if (items == null)
            {
                yield break;
            }

            builder.Add(items);

            IEnumerator enumerator = items.GetEnumerator();
            builder.Add(enumerator);

            while (enumerator.MoveNext())
            {
                object current = enumerator.Current;
                builder.Add(current);

                // An element that is not a T is still registered for release but is yielded as
                // null.
                T item = current as T;
                yield return item;
            }
        }
    }
}
