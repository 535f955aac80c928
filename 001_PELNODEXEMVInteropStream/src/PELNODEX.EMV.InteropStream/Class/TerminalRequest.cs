/*
 * Wraps a list of Terminal records in one request object.
 */
using System.Collections.Generic;

public class TerminalRequest
{
    /// <summary>
    /// Stays null until assigned, since it has no initializer.
    /// </summary>
    public List<Terminal> Terminals { get; set; }
}
