// Stand-in for DevExpress (not served by any registry here): only the types and members 001_IxriZo calls.
namespace DevExpress.Data.Summary
{
}
