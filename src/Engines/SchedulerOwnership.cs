/*
 * Lets only the most recent ticket holder act, with every check done under one lock. Each Acquire
 * supersedes the previous ticket, and Release clears ownership only for the current ticket, so a
 * stale holder cannot evict a newer one.
 */
namespace ZenbeTro.Engines;

public sealed class SchedulerOwnership
{
    public readonly record struct Ticket(long Id, UInt64 Address);

    private readonly object sync = new();
    private long lastId;
    private Ticket? current;

    public Ticket Acquire(UInt64 confirmedAddress)
    {
        lock (this.sync)
        {
            // Ids start at 1 and only increase, so two tickets for the same address still compare
            // unequal.
            var ticket = new Ticket(++this.lastId, confirmedAddress);
            this.current = ticket;
            return ticket;
        }
    }

    public bool MayAct(Ticket ticket, UInt64 liveAddress)
    {
        // A live address of 0 counts as unknown and is accepted; any other address must equal the
        // ticket's.
        lock (this.sync)
            return this.current == ticket &&
                (liveAddress == 0 || liveAddress == ticket.Address);
    }

    public bool IsCurrent(Ticket ticket)
    {
        lock (this.sync) return this.current == ticket;
    }

    public bool Release(Ticket ticket)
    {
        lock (this.sync)
        {
            if (this.current != ticket) return false;
            this.current = null;
            return true;
        }
    }
}
