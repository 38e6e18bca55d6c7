/*
 * Routes messages by string address to registered handlers, through the static globalMsgManager
 * instance. Handlers add and remove themselves by address, and sendMsg delivers one message object
 * either to one handler or to all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardatra
{
    class cGardatraMsgManager
    {
        public static cGardatraMsgManager globalMsgManager = new cGardatraMsgManager();
        Dictionary<string, cGardatraMsgHandler> handlers = new Dictionary<string, cGardatraMsgHandler>();

        ~cGardatraMsgManager()
        {
            for (int i = 0; i < handlers.Count(); i++)
            {
                handlers[handlers.ElementAt(i).Key] = null;
            }
            handlers.Clear();
            handlers = null;
        }

        /// <summary>
        /// A second registration under the same address replaces the earlier handler.
        /// </summary>
        public void registerAddress(cGardatraMsgHandler pHandler, string address)
        { handlers[address] = pHandler; }

        public void unRegisterAddress(string address)
        {
            if ((address != null) && (handlers.ContainsKey(address)))
            { handlers.Remove(address); }
        }

        /// <summary>
        /// The address must not be null, since its Length is read first. An unknown address drops
        /// the message silently, and a broadcast hands the same instance to every handler.
        /// </summary>
        public void sendMsg(string address, cGardatraMsg msg)
        {
            // an address of zero-length means broadcast to everyone listening
            if (address.Length == 0)
            {
                foreach (var kvp in handlers)
                {
                    kvp.Value.msgReceived(msg);
                }
            }
            else // send just to a single address.
            {
                cGardatraMsgHandler pi = null;
                if (handlers.TryGetValue(address, out pi))
                {
                    pi.msgReceived(msg);
                }
            }
        }
    };
}
