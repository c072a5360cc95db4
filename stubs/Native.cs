// Stand-in for the add-in's native part.
using System.Runtime.InteropServices;
using Bentley.DistributedProcessing;

public static class NativeModule
{
    /// The stand-in's native part always starts.
    public static bool StartMdlApp()
        {
        return true;
        }
    }

public static class InteropInstance
{
    public static DistributedProcessingApp m_app;
    }

/// Native abort function, handed on as a pointer
public delegate void AbortProcessingFunc();

/// Opaque native settings block
[StructLayout(LayoutKind.Sequential, Size = 264)]
public struct distributedprocessingsettings
{
    }
