/*
 * Wraps a speaker object for COM clients, exposing its name, id, connection state, volume,
 * password need and connect/disconnect through ISpeaker. Once SpeakerDidRemove clears the wrapped
 * reference, each member returns a default (null, false or zero) or does nothing. Connection calls
 * swallow exceptions.
 */
using System.Runtime.InteropServices;

using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.Airfoil.Remoting
{
   /// <summary>
   /// With ClassInterfaceType.None, COM clients reach this class only through ISpeaker, not through
   /// a generated class interface.
   /// </summary>
   [ClassInterface(ClassInterfaceType.None)]
   [ComVisible(true)]
   public class _Speaker : ISpeaker
   {
      private Speaker mSpeaker;
      internal _Speaker(Speaker speaker)
      {
         mSpeaker = speaker;
      }

      /// <summary>
      /// After this call IsValid returns false and the speaker reference is released.
      /// </summary>
      internal void SpeakerDidRemove()
      {
         mSpeaker = null;
      }

      #region ISpeaker Members

      public bool IsValid()
      {
         return mSpeaker != null;
      }

      public string Name()
      {
         if (mSpeaker == null)
            return null;

         return mSpeaker.Name;
      }

      public string Id()
      {
         if (mSpeaker == null)
            return null;

         // The id reported is the speaker's MacAddress.
         return mSpeaker.MacAddress;
      }

      public bool Connected()
      {
         if (mSpeaker == null)
            return false;

         return mSpeaker.State == SpeakerState.Connected;
      }

      public float Volume()
      {
         if (mSpeaker == null)
            return 0.0f;

         return mSpeaker.Volume;
      }

      public void SetVolume(float volume)
      {
         if (mSpeaker == null)
            return;

         mSpeaker.Volume = volume;
      }

      public bool RequiresPassword()
      {
         if (mSpeaker == null)
            return false;

         // Only Password authorization counts; any other type reports false.
         return mSpeaker.AuthorizationType == SpeakerAuthorizationType.Password;
      }

      public void Connect()
      {
         if(mSpeaker == null)
            return;
         // Failures are discarded, so callers learn the outcome only by polling Connected.
         try
         {
            mSpeaker.Connect();
         } 
         catch
         {
         }
      }

      public void ConnectWithPassword(string password)
      {
         if(mSpeaker == null)
            return;
         try
         {
            mSpeaker.Connect(password);
         } 
         catch
         {
         }
      }

      public void Disconnect()
      {
         if (mSpeaker == null)
            return;
         try
         {
            mSpeaker.Disconnect();
         } 
         catch
         {
         }
      }

      #endregion
   }
}
