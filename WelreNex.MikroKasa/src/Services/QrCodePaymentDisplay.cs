/*
 * Holds a QR payment code and a callback that moves it to a window. MoveToWindow runs the callback
 * at most once after it succeeds.
 */
using System;

namespace WelreNex.MikroKasa.Services
{
   public sealed class QrCodePaymentDisplay
   {
      private readonly Action m_moveToWindow;
      private bool m_isMoved;

      public QrCodePaymentDisplay(string code, Action moveToWindow)
      {
         Code = code ?? throw new ArgumentNullException(nameof(code));
         m_moveToWindow = moveToWindow ?? throw new ArgumentNullException(nameof(moveToWindow));
      }

      public string Code
      {
         get;
      }

      public bool IsMovedToWindow => m_isMoved;

      public void MoveToWindow()
      {
         if (m_isMoved)
            return;

         // The flag is set only after the callback returns. If the callback throws, a later call
         // tries again.
         m_moveToWindow();
         m_isMoved = true;
      }
   }
}
