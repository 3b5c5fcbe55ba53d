/*
 * Declares shared enums and small interfaces for type codes, run state, object containers with a
 * selection, proxy settings, chunked file streams, cascading window display and localized strings.
 * ICelFileStream takes its position by reference, so each GetData or SetData call can update it
 * for the next chunk.
 */
using System;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Windows.Forms;

namespace Welvilor.Utilities
{
	public enum WelvilorTypeCode
	{
		Boolean,
		Byte,
		SByte,
		Char,
		DateTime,
		Object,
		String,
		Decimal,
		Double,
		Int16,
		Int32,
		Int64,
		Single,
		UInt16,
		UInt32,
		UInt64,
		Guid
	}

	/// <summary>
	/// NotSet is the first member, so it is the default value of an unassigned RunState.
	/// </summary>
	public enum RunState
	{
		NotSet, 
		Started,
		Stopped,
		Paused
	}

	public interface IObjectContainer
	{
		object[] ContainedObjects { get; }
		object SelectedObject { get; }
		void RemoveCtl(object ctl);
	}

    public interface ICustomProxySettings
    {
        string ProxyPacConfig { get; }
        string ProxyServer { get; }
        string ProxyPort { get; }
        string ProxyUserName { get; }
        string ProxyPassword { get; }
    }

    public interface ICelFileStream
    {
        string SuggestedName { get; }
        byte[] GetData(int maxSize, ref long position);
        void SetData(ref long position, byte[] data);
        string ContentType { get; }
    }

    public interface ICanShowWindows
    {
        bool CascadeShowWindow(Control ctl);
    }

    public interface ICeliumLocalized
    {
        string StringValue { get; }
    }
}
