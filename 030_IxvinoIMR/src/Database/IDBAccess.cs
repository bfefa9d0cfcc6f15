using Ixvino.IMR.Database.DBFactory;
using Ixvino.IMR.Model;
using Ixvino.IMR.Model.Bly;
using Ixvino.IMR.Model.Message;
using Dapper;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using Ixvino.IMR.Model.Bly.Client;

namespace Ixvino.IMR.Database
{
    public delegate void OnReadEventHandler(object sender, SQLMessage data);
}
