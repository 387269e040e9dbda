using System.Security.Cryptography;
using System.Web;
using System.Windows.Forms;
using GarreLix.Code.Globalization;
using GarreLix.Resources.Shared;

namespace GarreLix.Resources.Shared
{
    /// <summary>
    /// Represents the implementation of the message transaction state,
    /// which is used for runtime processing.
    /// </summary>
    public enum ResItemEditingMode
    {
        None,
        Text,
        Note
    }

    /// <summary>
    /// Represents messages editing transaction states for undo/redo operations.
    /// </summary>
    public enum ResItemTransaction
    {
        None            = ((int)ResItemEditingMode.None << 0),
        TextAtomic      = ((int)ResItemEditingMode.Text << 0),
        NoteAtomic      = ((int)ResItemEditingMode.Note << 0),
        TextReversible  = ((int)ResItemEditingMode.Text << 2),
        NoteReversible  = ((int)ResItemEditingMode.Note << 2),
    }

    /// <summary>
    /// Indicates the modified message resource base block. 
    /// </summary>
    public enum TextRecordModification
    {
        TextChanged,
        DescrChanged,
        Disassociated,
        Deleted
    }

    public enum ResItemTransactionAction
    {
        None            = ((int)ResItemEditingMode.None << 0),
        CommitText      = ((int)ResItemEditingMode.Text << 0),
        CommitNote      = ((int)ResItemEditingMode.Note << 0),
        RollbackText    = ((int)ResItemEditingMode.Text << 2),
        RollbackNote    = ((int)ResItemEditingMode.Note << 2)
    }

    public enum ResSetJoinType {
        None,
        Inner,
        Left,
        Right,
        Outer,
        ExceptFor
    };

    public delegate void ResSetEnforcedHandler(ResIterUIBase sender, bool on);

    public enum ResourceType : int
    {
        Null,
        MSDll,
        MSFile,
        CGWUni
    };

    /// <summary>
    /// Represents all the state bits available to officially recognize the server activity.
    /// </summary>
    public enum ServerState : int
    {
        Login           = (1 << 0),
        DBOpen          = (1 << 1),
        DBInTrans       = (1 << 2),
        DBBroken        = (1 << 3),     // Don't allow to enter a transaction
        SessionChanged  = (1 << 4),
        FatalError      = (1 << 5),
        UnknownError    = (1 << 6),
        CommitRec       = (1 << 7),
        RollbackRec     = (1 << 8),
        PeerMsgs        = (1 << 9),
    };

    public delegate void SvcStateEventHandler(SysEvent e);

    public delegate void SvcIdleEventHandler(SysEvent e);
}
