/*
 * Declares the contract for a component that builds its own user interface.
 */
namespace ABSClient
{
  public interface IApp
  {
    void InitializeComponent();
  }
}
