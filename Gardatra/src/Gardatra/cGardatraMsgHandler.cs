/*
 * Queues the messages delivered to one address. Only the string constructor registers the handler
 * with the global manager, and the finalizer unregisters it. Messages pile up through msgReceived
 * and are read back with hasMsg and popMsg.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardatra
{
    class cGardatraMsgHandler
    {
        private string address;
        private List<cGardatraMsg> messages = new List<cGardatraMsg>();

        public cGardatraMsgHandler()
        {
        }

        ~cGardatraMsgHandler()
        {
            // A handler made by the parameterless constructor has a null address, which
            // unRegisterAddress ignores.
            cGardatraMsgManager.globalMsgManager.unRegisterAddress(address);

            for (int i = 0; i < messages.Count(); i++)
            {
                messages[i] = null;
            }
            messages.Clear();
            messages = null;
        }

        private cGardatraMsgHandler(string _address)
        {
            address = _address;
            cGardatraMsgManager.globalMsgManager.registerAddress(this, address);
        }

        public virtual void msgReceived(cGardatraMsg msg)
        { messages.Add(msg); }

        /// <summary>
        /// Returns the newest message, so the queue is read last-in first-out. Last throws on an
        /// empty list, so check hasMsg first.
        /// </summary>
        public cGardatraMsg popMsg()
        {
            cGardatraMsg tempMsg = messages.Last();
            messages.Remove(messages.Last());
            return tempMsg;
        }

        public bool hasMsg()
        { return messages.Count() > 0; }

        private int getNumMsgs()
        { return messages.Count(); }

        public void clearMsgs()
        { messages.Clear(); }
    };
}
