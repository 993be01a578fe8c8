using System;
namespace DradaFen.Input
{
 /// <summary>Gameplay input is blocked while IsOpen reports an open panel.</summary>
 internal static class ModalGameplayInput
 {
  internal static Func<bool> IsOpen;
  internal static bool Blocked=>IsOpen!=null&&IsOpen();
  internal static void Reset(){IsOpen=null;}
 }
}
