namespace Garrovia.Rdm
{
    /// <summary>
    /// Represents the method that will handle the <see cref="RdmDataAdapter.RowUpdating"/> event of a <see cref="RdmDataAdapter"/>.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A <see cref="RdmRowUpdatingEventArgs"/> that contains the event data.</param>
    public delegate void RdmRowUpdatingEventHandler(object sender, RdmRowUpdatingEventArgs e);
}
