/*
 * Contract for a disposable protocol driver: Run takes a channel and a cancellation source, and
 * readings come back through GetValue and the value, read, write and liveness events.
 */
using System;
using System.Threading;

namespace Ixvino.IMR.Protocol
{
    public interface IProtocol: IDisposable
    {
         Guid ChannelPK { get; set; }

        void Run(Channel channel, CancellationTokenSource canceltoken);

    

        void AsyncReadValue();

        void AsyncWriteValue(string[] stagnames, object[] ovalues, object serveroperationcontext);


        PData[] GetValue();


        event PDataValueChanged ValueChanged;


        event PDataWriteComplete WriteComplete;

        event PDataReadComplete ReadComplete;

        event PDataAlived Alived;



    }

}
