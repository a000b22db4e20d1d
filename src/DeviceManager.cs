/*
 * Keeps the configured hardware devices and opens them on a worker thread. The list comes either
 * from the Devices section read through Profile.Xml or from one name and communication value. Each
 * name is mapped to a DeviceType, and InitDevices then tries to create and initialize a Device per
 * entry, storing the Device and its result back in arDevices. Progress text goes to
 * OnDeviceInitHandler and completion to OnDeviceInitDone, both raised on the worker thread, so
 * handlers should be attached before an initialize call. FindDevice and FirstDevice hand out only
 * initialized devices, and s_DeviceManager holds an optional shared instance.
 */
using System;
using System.Collections;
using System.Threading;

namespace Hardware
{
  // Device Manager Class
  public class DeviceManager
  {
    //Delegate Handler
    public delegate void DeviceEventHandler(object source, String strStatus);
    /// <summary>
    /// Receives progress text during initialization, such as each device line and Done or Failed;
    /// when it has no subscriber, a device that fails InitDevice closes all devices.
    /// </summary>
    public event DeviceEventHandler OnDeviceInitHandler;
    public delegate void DeviceInitHandler(object source);
    /// <summary>
    /// Raised when InitDevices finishes or hits an exception; with no subscriber after a normal
    /// finish, every device is closed again.
    /// </summary>
    public event DeviceInitHandler OnDeviceInitDone;
	
    /// <summary>
    /// Holds DevicesInfo entries; it is cleared and rebuilt by each initialization and written to
    /// by the worker thread.
    /// </summary>
    public ArrayList arDevices = new ArrayList();

    public DeviceManager()
    {
    }

    //retrieve the device list from the profile
    private bool CreateDeviceList()
    {
      bool bRet = false;
      arDevices.Clear();
      Profile.Xml reg = new Profile.Xml();
      // Any failure, for example a child without a Name node, is swallowed by the empty catch,
      // leaving the entries added before it in the list.
      try
      {
        System.Xml.XmlNode node = reg.GetSectionNode("Devices");
        if ( node != null )
        {
          DevicesInfo info;
          foreach ( System.Xml.XmlNode item in node.ChildNodes )
          {
            info = new DevicesInfo();
            info.strName = item.SelectSingleNode("Name").InnerText.ToString();
            info.strComm = item.SelectSingleNode("Communication").InnerText.ToString();
            // Names are matched exactly and case-sensitively; both 35HPDL and 35DLHP give
            // device_35dlhp, and any other name gets device_unknown but is still added.
            switch(info.strName)
            {
              case "EPOCH 4":
                info.eDeviceType = DeviceType.device_epoch4;
                break;
              case "EPOCH 4B":
                info.eDeviceType = DeviceType.device_epoch4b;
                break;
              case "EPOCH 4Plus":
                info.eDeviceType = DeviceType.device_epoch4plus;
                break;
              case "EPOCH LT":
                info.eDeviceType = DeviceType.device_epochlt;
                break;
              case "MG2":
                info.eDeviceType = DeviceType.device_mg2;
                break;
              case "25":
                info.eDeviceType = DeviceType.device_25p;
                break;
              case "25DLP":
                info.eDeviceType = DeviceType.device_25dlp;
                break;
              case "25HPDLP":
                info.eDeviceType = DeviceType.device_25hpdlp;
                break;
              case "25MMDLP":
                info.eDeviceType = DeviceType.device_25mmdlp;
                break;
              case "35":
                info.eDeviceType = DeviceType.device_35;
                break;
              case "35DL":
                info.eDeviceType = DeviceType.device_35dl;
                break;
              case "35HPDL":
                info.eDeviceType = DeviceType.device_35dlhp;
                break;
              case "35DLHP":
                info.eDeviceType = DeviceType.device_35dlhp;
                break;
              case "36DLP":
                info.eDeviceType = DeviceType.device_36dlp;
                break;
              case "37DLP":
                info.eDeviceType = DeviceType.device_37dlp;
                break;
              default:
                info.eDeviceType = DeviceType.device_unknown;
                break;
            }
                    
            arDevices.Add(info);
          }
        }
      }
      catch(System.Exception)
      {
      }

      
      // bRet stays false on every path; InitializeDevices ignores the result.
      return bRet;
    }

    //If Device is there and it is initialized, it returns the pointer to it else null
    public Device FindDevice(String strDevName)
    {
      // Only initialized entries are considered; the first with an exactly equal name wins, and
      // null means none matched or none is initialized.
      for ( int i = 0 ; i < arDevices.Count ; i++ )
      {
        DevicesInfo info = (DevicesInfo)arDevices[i];
        if ( info.bInitialized == true )
          if ( info.strName == strDevName )
            return info.DevPtr;
      }

      return null;
    }
    

    //If there is a initialized device then it returns first device pointer else null
    public Device FirstDevice()
    {
      // Only the entry at index 0 is examined; if it failed to initialize, null is returned even
      // when later devices are open.
      if ( arDevices.Count > 0 )
      {
        DevicesInfo info = (DevicesInfo)arDevices[0];
        
        if ( info.bInitialized == true )
          return info.DevPtr;
      }

      return null;
    }

    //open all the device in the system
    public bool InitializeDevices()
    {
      // Previously opened devices are closed and the list cleared before the profile is reread.
      CloseDevices();
      CreateDeviceList();

      // Initialization runs on a new thread and this method returns true at once; results arrive
      // through the two events, raised on that thread.
      Thread th = new Thread(new ThreadStart(InitDevices));
      th.Start();

      return true;
    }

    //open a single device in system
    public bool InitializeDevice(string strName, string strComm)
    {
      try
      {
        // Replaces any existing list with this one device, mapping the name the same way as
        // CreateDeviceList.
        CloseDevices();
        arDevices.Clear();
        DevicesInfo info = new DevicesInfo();
        info.strName = strName;
        info.strComm = strComm;
        switch(info.strName)
        {
          case "EPOCH 4":
            info.eDeviceType = DeviceType.device_epoch4;
            break;
          case "EPOCH 4B":
            info.eDeviceType = DeviceType.device_epoch4b;
            break;
          case "EPOCH 4Plus":
            info.eDeviceType = DeviceType.device_epoch4plus;
            break;
          case "EPOCH LT":
            info.eDeviceType = DeviceType.device_epochlt;
            break;
          case "MG2":
            info.eDeviceType = DeviceType.device_mg2;
            break;
          case "25":
            info.eDeviceType = DeviceType.device_25p;
            break;
          case "25DLP":
            info.eDeviceType = DeviceType.device_25dlp;
            break;
          case "25HPDLP":
            info.eDeviceType = DeviceType.device_25hpdlp;
            break;
          case "25MMDLP":
            info.eDeviceType = DeviceType.device_25mmdlp;
            break;
          case "35":
            info.eDeviceType = DeviceType.device_35;
            break;
          case "35DL":
            info.eDeviceType = DeviceType.device_35dl;
            break;
          case "35HPDL":
            info.eDeviceType = DeviceType.device_35dlhp;
            break;
          case "35DLHP":
            info.eDeviceType = DeviceType.device_35dlhp;
            break;
          case "36DLP":
            info.eDeviceType = DeviceType.device_36dlp;
            break;
          case "37DLP":
            info.eDeviceType = DeviceType.device_37dlp;
            break;
          default:
            info.eDeviceType = DeviceType.device_unknown;
            break;
        }
        arDevices.Add(info);
        
        Thread th = new Thread(new ThreadStart(InitDevices));
        th.Start();

        return true;
      }
      catch(Exception ex)
      {
        string error = "Error: ";
        error += ex.Message;
        error += " Line: ";
        error += ex.Source;
        // The original exception is rethrown with its stack trace.
        throw;
      }
    }

    //open the devices in the list
    protected void InitDevices()
    {
      String strTemp = "Initializing\r\n";
      try
      {
        for ( int i = 0 ; i < arDevices.Count ; i++ )
        {
          DevicesInfo info = (DevicesInfo)arDevices[i];

          // Each entry's progress line is a line break, three spaces, then name and communication
          // setting, so Name MG2 with Communication COM1 gives "MG2 -> COM1".
          strTemp = "\r\n   ";
          strTemp += info.strName;
          strTemp += " -> "; 
          strTemp += info.strComm;

          bool flag = true;
          if ( OnDeviceInitHandler != null )
          {
            OnDeviceInitHandler(this, strTemp);
          }

          Device pdev = new Device(info.eDeviceType , info.strComm);

          Device.ERROR_FLAG Status = pdev.LastError;
          if (Status!= Device.ERROR_FLAG.NO_ERROR)
          {
            //try again with MG2 instead of 35
            //(since file 35DL_U.SYS might be the default in the .inf file even though a 35 is connected instead of a 35DL)
            if (info.eDeviceType == DeviceType.device_35)
            {
              // The type is changed in info too, so after the write-back below the entry stays
              // recorded as MG2.
              info.eDeviceType = DeviceType.device_mg2;
              pdev = new Device(info.eDeviceType , info.strComm);
              flag = true;
            }
            else
            {
              // Other types with a construction error are reported as Failed with the status name
              // and skipped without calling InitDevice.
              flag = false;
              if ( OnDeviceInitHandler != null )
              {
                strTemp = "       Failed\r\n";
                strTemp += Status.ToString() + "\r\n";

                OnDeviceInitHandler(this, strTemp);
              }
            }
          }

          if ( flag == true )
          {
            bool bInit = pdev.InitDevice();

            info.DevPtr = pdev;
            info.bInitialized = bInit;
            // The updated info is written back at the same index so DevPtr and bInitialized are
            // kept in the list.
            arDevices.RemoveAt(i);
            arDevices.Insert(i, info);
            
            if ( bInit == true )
            {
              if ( OnDeviceInitHandler != null )
              {
                strTemp = "       Done\r\n";
                OnDeviceInitHandler(this, strTemp);
              }
            }
            else
            {
              // With no progress subscriber, a failed device closes and clears all devices; Count
              // then drops to zero, which ends the loop.
              if ( OnDeviceInitHandler == null )
                CloseDevices();
              else
              {
                strTemp = "       Failed\r\n";
                OnDeviceInitHandler(this, strTemp);
              }
            }
          }
          else
          {
            info.DevPtr = pdev;
            info.bInitialized = false;
          }
        }

        // Without a completion subscriber the opened devices are closed again, so callers that
        // want to keep them must attach OnDeviceInitDone before starting.
        if ( OnDeviceInitDone != null )
          OnDeviceInitDone(this); 
        else
          CloseDevices();
      }
      catch(Exception ex)
      {
        string strError = "Error: ";
        strError += ex.Message;
        strError += " Line: ";
        strError += ex.Source;
        
        if ( OnDeviceInitHandler != null )
        {
          strTemp = "       Failed\r\n" + strError;
          OnDeviceInitHandler(this, strTemp);
        }

        // Completion is still raised after an exception, without closing the devices.
        if ( OnDeviceInitDone != null )
          OnDeviceInitDone(this);
      }
    }
    
    //close all the devices and clear the list
    public bool CloseDevices()
    {
      // Every entry with a Device is closed, whether or not it initialized, and the list is then
      // emptied; the result is always true.
      for ( int i = 0 ; i < arDevices.Count ; i++ )
      {
        DevicesInfo info = (DevicesInfo)arDevices[i];
        if ( info.DevPtr != null )
          info.DevPtr.CloseDevice();
      }
    
      arDevices.Clear();
      return true;
    }

    /// <summary>
    /// Creates the shared instance on the first call; later calls leave the existing one in place.
    /// </summary>
    public static void CreateDeviceManager()
    {
      if ( s_DeviceManager == null )
      {
        s_DeviceManager = new DeviceManager();
      }
    }

    /*********** Variables *****************/
    public static DeviceManager s_DeviceManager = null;
  }
}
