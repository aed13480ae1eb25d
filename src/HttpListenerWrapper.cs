/*
 * Keeps one process-wide HttpListener and runs its accept loop, handing every received request to
 * HttpDispatcher.ProcessRequest. ConfigureListener must run before StartListen, because it creates
 * the listener and registers the URL prefixes; StartListen on a listener that was never configured
 * fails on the null field. Each accepted request queues the next accept on the same listener
 * before it is processed, so requests keep being accepted while one is handled. The synchronized
 * methods lock on the class type, so configure, start and stop never interleave.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Brarovo.Framework.Common;


namespace Brarovo.Integration
{
    internal static class HttpListenerWrapper
    {
        private static readonly LogWrapper logWrapper = new LogWrapper(typeof(HttpListenerWrapper));
        private static HttpListener listener;

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void InitListener()
        {
            StopListen();
            listener = new HttpListener();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void ConfigureListener(List<string> urls)
        {
            // A new listener each time: one that StopListen aborted is disposed and cannot start again.
            InitListener();
            listener.Prefixes.Clear();
            foreach (var url in urls)
            {
                // A URL that appears twice in the list is added once. A prefix the listener
                // rejects is logged, and the remaining URLs are still registered.
                if (!listener.Prefixes.Contains(url))
                {
                    try
                    {
                        listener.Prefixes.Add(url);
                    }
                    catch (Exception ex)
                    {
                        logWrapper.Log.ErrorFormat("Error or registering URL '{0}': {1}", url, ex);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void StartListen()
        {
            listener.Start();
            listener.BeginGetContext(WebRequestCallback, listener);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void StopListen()
        {
            // Only a running listener is torn down, so calling this before any configuration, or
            // twice in a row, does nothing.
            if (listener != null && listener.IsListening)
            {
                
                listener.Abort();
                listener.Close();
            }
        }

        private static void WebRequestCallback(IAsyncResult result)
        {
            if (listener == null) return;

            try
            {
                // The accept is ended on the listener that began it, which InitListener may have
                // replaced since.
                var requestListener = (HttpListener) result.AsyncState;
                var context = requestListener.EndGetContext(result);
                // If EndGetContext throws, no new accept is queued, so the loop on that listener
                // ends.
                requestListener.BeginGetContext(WebRequestCallback, requestListener);

                HttpDispatcher.ProcessRequest(context); 
            }
            catch (HttpListenerException e)
            {
                logWrapper.Log.Debug("Listener exception: " + e.Message);
            }
            catch (Exception ex)
            {
                logWrapper.Log.Error("Exception on process request: " + ex);
            }
        }        
    }
}
