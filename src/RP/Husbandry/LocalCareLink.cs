/*
 * Connects a care sheet to a HusbandrySim in the same process. The constructor builds the first
 * view. Begin starts an action with the current clock and frame flag and reports a ticket, seconds
 * and any refusal. Finish completes that ticket and then rebuilds the view. Events from both calls
 * reach the optional apply callback before done is invoked.
 */
using System; using System.Collections.Generic; using RP.Items;

namespace RP.Husbandry
{
    /// The care sheet over the local simulation: a press names an
    /// action, Refresh rebuilds the view, and Cancel stops the actor's work.
    public sealed class LocalCareLink : ICareLink
    {
        public CareView View { get; private set; }

        readonly HusbandrySim _sim;
        readonly ulong _actor;
        readonly CareTarget _target;
        readonly IItemStore _bag;
        readonly Func<IEnumerable<string>> _carried;
        readonly Func<double> _clock;
        readonly Func<bool> _atFrame;
        readonly Func<bool> _grows;
        readonly Func<ulong, string> _nameOf;
        readonly Action<List<HusbandryEvent>> _apply;

        public LocalCareLink(HusbandrySim sim, ulong actor, CareTarget target,
            IItemStore bag, Func<IEnumerable<string>> carried, Func<double> clock,
            Func<bool> atFrame = null, Func<ulong, string> nameOf = null,
            Action<List<HusbandryEvent>> apply = null, Func<bool> grows = null)
        {
            _grows = grows;
            _sim = sim; _actor = actor; _target = target; _bag = bag;
            _carried = carried; _clock = clock; _atFrame = atFrame; _nameOf = nameOf;
            _apply = apply;
            // Refresh runs only after every field is set, and Build always returns a view, so View
            // is never null once constructed.
            Refresh();
        }

        public void Refresh()
        {
            // A missing atFrame counts as false and a missing grows as true; carried items are
            // read afresh on each rebuild.
            View = CareView.Build(_sim, _actor, _target, _bag, _carried?.Invoke(),
                _atFrame != null && _atFrame(), _nameOf, _grows == null || _grows());
        }

        public void Begin(CareAction action, string item, Action<uint, float, string> done)
        {
            HusbandryOutcome o = _sim.Begin(_actor, _target, action, item, _bag, _clock(),
                _atFrame != null && _atFrame());
            _apply?.Invoke(o.Events);
            done?.Invoke(o.Ticket, (float)o.Seconds, o.Ok ? null : o.Reason);
        }

        public void Finish(uint ticket, float elapsed, Action<string> done)
        {
            HusbandryOutcome o = _sim.Finish(_actor, ticket, _bag, _clock(), 0);
            _apply?.Invoke(o.Events);
            // Only Finish rebuilds the view, and it does so before done, so a done handler reads
            // the new state.
            Refresh();
            done?.Invoke(o.Ok ? null : o.Reason);
        }

        public void Cancel() => _sim.Cancel(_actor);
    }
}
