namespace Microsoft.Skype.CallingApps.ServiceClients.Timer
{
    using System.Threading.Tasks;

    /// <summary>
    /// A callback delegate which can be scheduled to run later.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="TimerEventArgs" /> instance containing the event data.</param>
    public delegate void TimerEventHandler(object sender, TimerEventArgs e);

    /// <summary>
    /// A callback delegate which can be scheduled to run later.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="TimerEventArgs" /> instance containing the event data.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task.</returns>
    public delegate Task TimerEventHandlerAsync(object sender, TimerEventArgs e, System.Threading.CancellationToken cancellationToken);
}
