using System;
using FenroDex.Models;

namespace FenroDex.Services
{
    /// <summary>
    /// Very small event bus used to push chat, gift and system events into the UI
    /// without referencing the window directly.
    /// </summary>
    public sealed class AppEventBus
    {
        public event Action<ChatItem>? ChatReceived;
        public event Action<GiftItem>? GiftReceived;
        public event Action<string>? SystemEvent;

        public void PublishChat(ChatItem chatItem) => SafeInvoke(ChatReceived, chatItem);
        public void PublishGift(GiftItem giftItem) => SafeInvoke(GiftReceived, giftItem);

        public void PublishSystem(string message)
        {
            // Null, empty and whitespace-only messages are dropped without notifying anyone.
            if (!string.IsNullOrWhiteSpace(message))
            {
                SafeInvoke(SystemEvent, message);
            }
        }

        private static void SafeInvoke<T>(Action<T>? handler, T arg)
        {
            // With no subscribers there is nothing to call.
            if (handler is null)
            {
                return;
            }

            // Each subscriber is called separately, so an exception in one still lets the later
            // ones run.
            foreach (var target in handler.GetInvocationList())
            {
                try
                {
                    ((Action<T>)target)(arg);
                }
                catch
                {
                    // Keep UI publishing resilient even if one subscriber misbehaves.
                }
            }
        }
    }
}
