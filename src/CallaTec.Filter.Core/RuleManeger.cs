/*
 * Keeps an in-memory list of driver filtering rules and mirrors it into the driver by deleting all
 * driver rules and re-adding the list whenever per-process rules change. AddProcessRule replaces
 * any rule for the same process id and protocol with a different flag, and pushes only when
 * something changed. One lock object guards every change; C# locks are reentrant, so the nested
 * Add and ApplyRules calls made while it is held do not deadlock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using nfapinet;

namespace CallaTec.Filter.Core
{
    public static class RuleManeger
    {
        private static SynchronizedCollection<NF_RULE> _rules=new SynchronizedCollection<NF_RULE>();

        /// <summary>
        /// Returns a copy, so callers can enumerate it while the list changes.
        /// </summary>
        public static NF_RULE[] Rules { get => _rules.ToArray(); }

        private static object lockObject = new object();

        /// <summary>
        /// Only edits the list; the driver sees it after the next ApplyRules. toHead 1 puts the
        /// rule first, any other value appends it.
        /// </summary>
        public static void Add(NF_RULE rule, int toHead)
        {
            lock (lockObject)
            {
                if (toHead == 1)
                {
                    _rules.Insert(0,rule);
                    return;
                }
                _rules.Add(rule);
            }
        }

        /// <summary>
        /// Process id 0 is ignored. If a rule with the same id, protocol and flag exists nothing
        /// happens, so repeated connections cause no driver push; otherwise that id's rules for the
        /// protocol are dropped and the new one added.
        /// </summary>
        public static void AddProcessRule(ushort localPort, ushort remotePort, uint processid,uint filteringflag,int protocol, int toHead)
        {
            if (processid == 0) return;
            lock (lockObject)
            {
                if (_rules.Where(u=>u.processId==processid&&u.protocol==protocol&&u.filteringFlag==filteringflag).Count() == 0)
                {
                    foreach (var rule in _rules.Where(u => u.processId == processid && u.protocol == protocol).ToList())
                    {
                        _rules.Remove(rule);
                    }
                    Add(new NF_RULE()
                    {
                        filteringFlag = filteringflag,
                        protocol = protocol,
                        processId = processid,
                        direction = 0,
                        ip_family = 0
                    },toHead);
                    ApplyRules();
                }
            }
        }

        /// <summary>
        /// Pushes to the driver only if at least one rule was removed.
        /// </summary>
        public static void RemoveProcessRules(uint processid)
        {
            lock (lockObject)
            {
                var rs = _rules.Where(u => u.processId ==processid).ToList();
                foreach (var rule in rs)
                {
                    _rules.Remove(rule);
                }
                if (rs.Count>0)
                {
                    ApplyRules();
                }
                
            }
        }


        /// <summary>
        /// Deletes every driver rule and re-adds the list, so the driver ends up matching _rules
        /// exactly. The lock keeps the list from changing while it is enumerated and pushed.
        /// </summary>
        internal static void ApplyRules()
        {
            lock (lockObject)
            {
                NFAPI.nf_deleteRules();
                foreach (var rule in _rules)
                {
                    NFAPI.nf_addRule(rule, 0);
                }
            }
        }

        /// <summary>
        /// Keeps only rules with process id 0, then pushes; ApplyRules takes the lock itself.
        /// </summary>
        internal static void ClearRule()
        {
            lock (lockObject)
            {
                _rules.Where(u => u.processId != 0).ToList().ForEach(u => _rules.Remove(u));
            }
            ApplyRules();
        }

        /// <summary>
        /// True when any running process has this id; builds the full process list each call.
        /// </summary>
        static bool ProcessExists(uint id)
        {
            return Process.GetProcesses().Any(x => x.Id == id);
        }
    }
}
