/*
 * Shape of a stored alarm record that GetAlarm maps back into AlarmStruct.
 */
using System;
using MongoDB.Bson;

public class AlarmCollectionModel
{
    public ObjectId _id { get; set; }
    public string name { get; set; }
    public DateTime t { get; set; }
    public bool v { get; set; }
    public string m { get; set; }
}
