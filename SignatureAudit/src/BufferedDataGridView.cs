namespace SignatureAudit;

/// <summary>
/// A double-buffered DataGridView, so rows added during a scan do not flicker.
/// </summary>
public class BufferedDataGridView : DataGridView
{
    public BufferedDataGridView()
    {
        DoubleBuffered = true;
    }
}
