namespace GARNODOR.Core.Entities;

/// <summary>Counts shown on the dashboard.</summary>
public class DashboardStats
{
    public int TotalBusinesses { get; set; }
    public int TotalCities { get; set; }
    public int TotalProvinces { get; set; }
    public int TotalCategories { get; set; }
}
