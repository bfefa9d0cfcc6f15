/*
 * Callback signatures that each receive the one PData concerned, for value-changed,
 * write-complete, read-complete and alive notifications.
 */
using Ixvino.IMR.Protocol;

namespace Ixvino.IMR.Protocol
{
    public delegate void PDataValueChanged(PData changeddata);

    public delegate void PDataWriteComplete(PData completedata);

    public delegate void PDataReadComplete(PData completedata);

    public delegate void PDataAlived(PData aliveddata);

}
