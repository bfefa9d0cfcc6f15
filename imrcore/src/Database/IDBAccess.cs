/*
 * Declares a delegate for handlers that receive a sender and an SQLMessage.
 */
using Ixvino.IMR.Model;
using Ixvino.IMR.Model.Message;
using Dapper;
using System.Collections.Concurrent;
using System.Data.SqlClient;

namespace Ixvino.IMR.Database
{
    public delegate void OnReadEventHandler(object sender, SQLMessage data);
}
