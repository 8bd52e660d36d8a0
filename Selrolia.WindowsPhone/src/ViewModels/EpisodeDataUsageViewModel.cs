/*
 * Holds one downloaded episode's title and byte size, plus that size already formatted in
 * megabytes for display.
 */
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.ViewModels
{
  public class EpisodeDataUsageViewModel
  {
    public string Name { get; set; }
    public string DisplaySize { get; set; }
    public double Size { get; set; }

    public EpisodeDataUsageViewModel(string name, double size)
    {
      Name = name;
      Size = size;
      DisplaySize = DataUsageViewModel.FormatSize(size);
    }
  }
}
