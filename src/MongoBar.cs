/*
 * Models a bar and its test history: a bar keyed by Uuid with an optional serial number, and test
 * results each stamped with their UTC creation time.
 */
using System;
using System.Collections.Generic;

namespace X3FTester;

public class MongoBar
{
    public string Uuid { get; set; }
    public string SerialNumber { get; set; } = null;
    public List<MongoTestResult> Tests { get; set; }

    public MongoBar(string uuid, List<MongoTestResult> tests = null)
    {
        Uuid = uuid;
        // A null list becomes an empty one, so Tests starts out non-null.
        Tests = tests ?? new List<MongoTestResult>();
    }
}

public class MongoTestResult
{
    public DateTime Date { get; set; }
    public string Type { get; set; }
    public string Error { get; set; }
    public double Force { get; set; }

    public MongoTestResult(string type, double force, string error = "")
    {
        Date = DateTime.UtcNow;
        Type = type;
        Force = force;
        Error = error;
    }
}
