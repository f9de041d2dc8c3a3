/*
 * Gives one shared lookup from ServiceState to display text, built lazily on the first Instance
 * read.
 */
using System;

internal class StatusNames : TypedLookup<ServiceState>
{
    public static StatusNames Instance
    {
        get
        {
            return instance.Value;
        }
    }
    /// <summary>
    /// The base also receives ServiceState.Undefined and null alongside the seven named states.
    /// </summary>
    private StatusNames() : base(new System.Collections.Generic.Dictionary<ServiceState, string> {
        { ServiceState.Creating, "Creating" },
        { ServiceState.Downloading, "Downloading" },
        { ServiceState.Formatting, "Formatting" },
        { ServiceState.Mounting, "Mounting" },
        { ServiceState.Running, "Running" },
        { ServiceState.Stopped, "Stopped" },
        { ServiceState.Stopping, "Stopping" },
        },
        ServiceState.Undefined, null)
    {
    }
    /// <summary>
    /// Static initializers run before Instance is first read, so declaring this field after the
    /// property is fine.
    /// </summary>
    private static readonly Lazy<StatusNames> instance = new Lazy<StatusNames>(() => new StatusNames());
}
