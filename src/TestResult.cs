/// <summary>
/// Holds one test outcome (group, name, status, detail and suggestion), all set by the constructor,
/// and turns the status into display text through StatusText.
/// </summary>
internal class TestResult
{
    public string Group;

    public string Name;

    public TestStatus Status;

    public string Detail;

    public string Suggestion;

    public TestResult(string group, string name, TestStatus status, string detail, string suggestion)
    {
        Group = group;
        Name = name;
        Status = status;
        Detail = detail;
        Suggestion = suggestion;
    }

    public string StatusText
    {
        get
        {
            // Each of the five statuses maps to a string fetched from Module by a fixed number.
            switch (Status)
            {
                case TestStatus.Pass:
                    return Module.ai<string>(-329592465);
                case TestStatus.Warn:
                    return Module.af<string>(50381871);
                case TestStatus.Fail:
                    return Module.af<string>(-1361492660);
                case TestStatus.Info:
                    return Module.ah<string>(-673803675);
                case TestStatus.NotTested:
                    return Module.ag<string>(-611054345);
            }
            // Any status value not matched above gets the same text as Info.
            return Module.ah<string>(-673803675);
        }
    }
}
