using System;
using System.Collections.Generic;

namespace MidaTec;

/// <summary>
/// A task's entry in the per-carrier queues; one Node is shared by all of its list entries.
/// </summary>
public class Node
{
    public Guid Id;
    /// <summary>
    /// Holds one list node per allowed carrier, so a task can be unlinked from every queue at
    /// once.
    /// </summary>
    public LinkedListNode<Node>[]AppearsInList;
}
