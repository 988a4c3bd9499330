namespace Xceed.Zip.Sfx
{
  public delegate void ChangedEventHandler( object sender, System.EventArgs e );

  // Implemented by the Sfx configuration objects that tell their owner when they change.
  public interface INotifyChanges
  {
    /// <summary>
    /// XceedSfxPrefix subscribes to this on each member, so any edit drops its loaded configuration
    /// bytes.
    /// </summary>
    event ChangedEventHandler Changed;
  }
}
