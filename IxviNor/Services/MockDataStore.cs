namespace IxviNor.Services
{
    /// <summary>
    /// Registered with DependencyService by App; nothing asks it for data.
    /// </summary>
    public class MockDataStore
    {
    }
}
