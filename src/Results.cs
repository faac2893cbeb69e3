/*
 * Describe a test outcome: a force and address on success, or an error and address.
 */
namespace X3FTester;

public class SuccessResult
{
    public double Force { get; set; }
    public string Address { get; set; }
}

public class TestResult
{
    public SuccessResult Result { get; set; }
}

public class ErrorResult
{
    public string Error { get; set; }
    public string Address { get; set; }
}
