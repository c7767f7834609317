/*
 * Outcome of the signature preview; None means no button ended it.
 */
namespace com.solvivo.gui.form
{
    public enum SignaturePreviewResult
    {
        None,
        Sign,
        SkipDocument,
        CancelBatch
    }
}
