// Stand-in for the BlazorTable package: what a Pager needs of its table.
namespace BlazorTable;

public interface ITable
{
    void AddPager(Pager pager);
}
