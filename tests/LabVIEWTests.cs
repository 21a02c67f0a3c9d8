/*
 * Drives DNRuntime as the host would, passing every value as an ObjectId. A leading 1 with an
 * empty id makes a call static, and 0 with an object's id makes it an instance call. Gadget
 * supplies static and instance properties and fields, a method with a by-ref parameter, and an
 * event whose delegate takes a ref int. Worker is an ISynchronizeInvoke with its own thread, used
 * to check that calls on objects it hands out run on that thread until the id is freed.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using NationalInstruments.LabVIEW;
using Xunit;

public class Gadget
{
    /// <summary>
    /// The ref parameter lets the test see a value the host callback changed.
    /// </summary>
    public delegate int Handler(object sender, ref int value);
    public static string Label { get; set; }
    public static int Made;
    public string Name { get; set; }
    public int Size;
    public event Handler Changed;
    public int Grow(int by, ref int total) { Size += by; total += Size; return Size; }
    /// <summary>
    /// Returns -1 when no handler is attached, which is how the tests detect unregistering.
    /// </summary>
    public int Raise(ref int value) => Changed == null ? -1 : Changed(this, ref value);
}

// Runs every call on a thread of its own, as a control does.
public class Worker : ISynchronizeInvoke
{
    readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
    public readonly Thread Thread;
    /// <summary>
    /// One background thread drains the queue, so queued actions run there one at a time, in order.
    /// Being a background thread, it does not keep the test process alive.
    /// </summary>
    public Worker() { Thread = new Thread(() => { foreach (var a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true }; Thread.Start(); }
    public bool InvokeRequired => Thread.CurrentThread != Thread;
    public object Invoke(Delegate method, object[] args)
    {
        object result = null; Exception error = null;
        using (var done = new ManualResetEventSlim())
        {
            // Invoke blocks until the action has run. An exception is caught on the worker thread
            // and thrown again on the calling thread.
            queue.Add(() => { try { result = method.DynamicInvoke(args); } catch (Exception e) { error = e; } done.Set(); });
            done.Wait();
        }
        if (error != null) throw error;
        return result;
    }
    public IAsyncResult BeginInvoke(Delegate method, object[] args) => throw new NotSupportedException();
    public object EndInvoke(IAsyncResult result) => throw new NotSupportedException();
    /// <summary>
    /// Each read gives a new Part, so the Part reached through a Worker is a separate object from
    /// the Worker.
    /// </summary>
    public Part Part => new Part();
}

public class Part
{
    public Thread Where() => Thread.CurrentThread;
}

public class DNRuntimeTests
{
    /// <summary>
    /// xUnit makes a new test class instance per test, so each test gets its own runtime. Gadget's
    /// static members are still shared between tests.
    /// </summary>
    readonly DNRuntime runtime = new DNRuntime(0);

    [Fact]
    public void Properties_StaticAndInstance()
    {
        var value = new ObjectId("static");
        // The false flag writes the property and the true flag below reads it into read.
        runtime.InvokeProperty(1, typeof(Gadget), new ObjectId(), "Label", typeof(string), false, ref value);
        var read = new ObjectId();
        runtime.InvokeProperty(1, typeof(Gadget), new ObjectId(), "Label", typeof(string), true, ref read);
        Assert.Equal("static", read.Target);

        var gadget = new ObjectId(new Gadget());
        value = new ObjectId("mine");
        runtime.InvokeProperty(0, typeof(Gadget), gadget, "Name", typeof(string), false, ref value);
        runtime.InvokeProperty(0, typeof(Gadget), gadget, "Name", typeof(string), true, ref read);
        Assert.Equal("mine", read.Target);
    }

    [Fact]
    public void Fields_StaticAndInstance()
    {
        var value = new ObjectId(5);
        // The same id holding 5 is reused at the instance set below.
        runtime.GetSetField(1, typeof(Gadget), new ObjectId(), "Made", false, ref value);
        Assert.Equal(5, Gadget.Made);
        var gadget = new ObjectId(new Gadget { Size = 3 });
        var read = new ObjectId();
        runtime.GetSetField(0, typeof(Gadget), gadget, "Size", true, ref read);
        Assert.Equal(3, read.Target);
        runtime.GetSetField(0, typeof(Gadget), gadget, "Size", false, ref value);
        Assert.Equal(5, ((Gadget)gadget.Target).Size);
    }

    [Fact]
    public void Methods_StaticWithOut_AndInstanceWithRef()
    {
        ObjectId[] ids = { new ObjectId(), new ObjectId("42"), new ObjectId(0) };
        // The layout: ids[0] gets the return value and the 2 marks the by-ref slot. So "42"
        // parses, returning true, and 42 is written into ids[2].
        runtime.InvokeMethod(1, typeof(int), new ObjectId(), "TryParse",
            new[] { typeof(bool), typeof(string), typeof(int).MakeByRefType() }, new[] { 0, 0, 2 }, ref ids);
        Assert.Equal(true, ids[0].Target);
        Assert.Equal(42, ids[2].Target);

        var gadget = new ObjectId(new Gadget { Size = 1 });
        ids = new[] { new ObjectId(), new ObjectId(2), new ObjectId(10) };
        // Trace: Size goes from 1 to 3 and total from 10 to 13, and 3 is returned. The by-value
        // argument 2 stays unchanged.
        runtime.InvokeMethod(0, typeof(Gadget), gadget, "Grow",
            new[] { typeof(int), typeof(int), typeof(int).MakeByRefType() }, new[] { 0, 0, 2 }, ref ids);
        Assert.Equal(3, ids[0].Target);
        Assert.Equal(2, ids[1].Target);
        Assert.Equal(13, ids[2].Target);
    }

    [Fact]
    public void MissingMembers_GiveTheirCodes_AndFailuresAreWrapped()
    {
        var gadget = new ObjectId(new Gadget());
        var p = new ObjectId();
        // Each missing member kind has its own code: 1058 for a property or field, 1316 for a
        // method and 1325 for an event.
        Assert.Equal(1058, Assert.Throws<DNError>(() => runtime.InvokeProperty(0, typeof(Gadget), gadget, "None", typeof(int), true, ref p)).Code);
        Assert.Equal(1058, Assert.Throws<DNError>(() => runtime.GetSetField(0, typeof(Gadget), gadget, "None", true, ref p)).Code);
        ObjectId[] ids = { new ObjectId() };
        Assert.Equal(1316, Assert.Throws<DNError>(() => runtime.InvokeMethod(0, typeof(Gadget), gadget, "None", new[] { typeof(void) }, new[] { 0 }, ref ids)).Code);
        Assert.Equal(1325, Assert.Throws<DNError>(() => runtime.RegisterEvent(true, typeof(Gadget), gadget, 0, 0, "None", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero)).Code);
        p = new ObjectId("not a number");
        // Putting a string into an int field fails with an ArgumentException. It is wrapped in a
        // message-based DNError, whose Code is 0.
        var error = Assert.Throws<DNError>(() => runtime.GetSetField(0, typeof(Gadget), gadget, "Size", false, ref p));
        Assert.Equal("Error accessing field Gadget.Size", error.Message);
        Assert.IsType<ArgumentException>(error.InnerException);
    }

    [Fact]
    public void Events_CallTheHost_WhichChangesByRefValues_UntilUnregistered()
    {
        CallbackInfo seen = default(CallbackInfo);
        // The host sees the sender at index 0 and the ref value at 1. Its change to values[1] and
        // its returned 7 flow back to Raise.
        LVEventCallback host = (ref CallbackInfo info, ObjectId args) =>
        {
            seen = info;
            var values = (object[])args.Target;
            values[1] = (int)values[1] * 10;
            return new ObjectId(7);
        };
        IntPtr fn = Marshal.GetFunctionPointerForDelegate(host);
        var gadget = new Gadget();
        var id = new ObjectId(gadget);
        // 11 and 12 come back as Cookie and UserParameter, and 3 as Type.
        runtime.RegisterEvent(true, typeof(Gadget), id, 3, 2, "Changed", fn, new IntPtr(11), new IntPtr(12));
        int value = 4;
        // Trace: 4 times 10 gives 40, written back through the ref parameter.
        Assert.Equal(7, gadget.Raise(ref value));
        Assert.Equal(40, value);
        Assert.Equal(new IntPtr(11), seen.Cookie);
        Assert.Equal(new IntPtr(12), seen.UserParameter);
        Assert.Equal(3, seen.Type);

        runtime.RegisterEvent(false, typeof(Gadget), id, 3, 2, "Changed", fn, new IntPtr(11), new IntPtr(12));
        Assert.Equal(-1, gadget.Raise(ref value));
        // A second unregister of a handler already removed must not throw.
        runtime.RegisterEvent(false, typeof(Gadget), id, 3, 2, "Changed", fn, new IntPtr(11), new IntPtr(12));
        GC.KeepAlive(host);
    }

    [Fact]
    public void LicenseKeys_AreReadBack()
    {
        Assert.Null(runtime.GetRuntimeLicenseKey("Gadget"));
        // The second key replaces the first.
        runtime.SetRuntimeLicenseKey("Gadget", "KEY-1");
        runtime.SetRuntimeLicenseKey("Gadget", "KEY-2");
        Assert.Equal("KEY-2", runtime.GetRuntimeLicenseKey("Gadget"));
    }

    [Fact]
    public unsafe void TypeInfo_IsFilledAndFreed()
    {
        IntPtr p = Marshal.AllocHGlobal(sizeof(LVTypeInfo));
        try
        {
            // DayOfWeek is an enum, so Kind is Enum rather than ValueType.
            runtime.GetTypeInfoForObject(new ObjectId(DayOfWeek.Monday), p);
            var info = (LVTypeInfo*)p;
            Assert.Equal("System.DayOfWeek", Marshal.PtrToStringAnsi(info->FullName));
            Assert.Equal(typeof(DayOfWeek).Assembly.FullName, Marshal.PtrToStringAnsi(info->AssemblyName));
            Assert.Equal((int)LVTypeKind.Enum, info->Kind);
            runtime.FreeTypeInfo(p);
            // FreeTypeInfo zeroes the string pointers but leaves the structure itself for the
            // caller to free.
            Assert.Equal(IntPtr.Zero, info->FullName);
        }
        finally
        {
            Marshal.FreeHGlobal(p);
        }
    }

    [Fact]
    public void IUnknown_RoundTrip()
    {
        var gadget = new Gadget();
        IntPtr unknown = runtime.GetIUnknownForObject(new ObjectId(gadget));
        Assert.Same(gadget, runtime.GetObjectForIUnknown(unknown).Target);
        Marshal.Release(unknown);
    }

    [Fact]
    public unsafe void Conversion_OfANumberBothWays()
    {
        double number = 2.5;
        IlvTypeDescriptor td = default(IlvTypeDescriptor);
        IntPtr tdp = (IntPtr)(&td);
        // The converter is given the address of a local double and gives the value back as a boxed
        // double.
        Assert.Equal(2.5, runtime.ConvertToDNType((IntPtr)(&number), tdp, typeof(double)).Target);

        var id = new ObjectId(7.25);
        IntPtr slot = IntPtr.Zero;
        // A zero slot makes the converter allocate the memory. With freeData true the id is
        // released, so IsNonNull turns false, and the test must free the allocated slot.
        runtime.ConvertToLVType(ref id, (IntPtr)(&slot), tdp, true);
        Assert.Equal(7.25, *(double*)slot);
        Assert.False(id.IsNonNull);
        Marshal.FreeHGlobal(slot);
    }

    [Fact]
    public void IsDownCastOK()
    {
        Assert.True(runtime.IsDownCastOK(new ObjectId(new int[1]), typeof(Array)));
        Assert.False(runtime.IsDownCastOK(new ObjectId("s"), typeof(Array)));
        // An empty id gives false even against object.
        Assert.False(runtime.IsDownCastOK(new ObjectId(), typeof(object)));
    }

    [Fact]
    public void FreeInstance_LetsTheObjectBeCollected()
    {
        WeakReference weak = null;
        ObjectId id = default(ObjectId);
        // Creating the Gadget inside a lambda keeps any local in this method from holding it, so
        // only the ObjectId's handle keeps it alive.
        new Action(() => { var g = new Gadget(); weak = new WeakReference(g); id = new ObjectId(g); })();
        GC.Collect(); GC.WaitForPendingFinalizers();
        Assert.True(weak.IsAlive);
        runtime.FreeInstance(id, 0);
        GC.Collect(); GC.WaitForPendingFinalizers();
        // After FreeInstance nothing holds the Gadget, and a full collection reclaims it.
        Assert.False(weak.IsAlive);
    }

    [Fact]
    public void SynchronizeInvoke_MarshalsCallsAndWhatTheyReturn_UntilFreed()
    {
        var worker = new Worker();
        var part = new ObjectId();
        // The Part is read through the Worker, an ISynchronizeInvoke.
        runtime.InvokeProperty(0, typeof(Worker), new ObjectId(worker), "Part", typeof(Part), true, ref part);

        ObjectId[] ids = { new ObjectId() };
        runtime.InvokeMethod(0, typeof(Part), part, "Where", new[] { typeof(Thread) }, new[] { 0 }, ref ids);
        // The call ran on the Worker's thread, not the test thread.
        Assert.Same(worker.Thread, ids[0].Target);

        var target = part.Target;
        // After the freed id, a new id for the same Part is called directly on the test thread, as
        // the next assert shows.
        runtime.FreeInstance(part, 1);
        part = new ObjectId(target);
        runtime.InvokeMethod(0, typeof(Part), part, "Where", new[] { typeof(Thread) }, new[] { 0 }, ref ids);
        Assert.Same(Thread.CurrentThread, ids[0].Target);
    }

    [Fact]
    public void GlobalAssemblyCache_NeedsWindowsFusion()
    {
        // Enumerating the assembly cache needs the Windows fusion library, so where it cannot be
        // loaded the call throws DllNotFoundException.
        Assert.Throws<DllNotFoundException>(() => GlobalAssemblyCache.GetAssemblyEnumerator());
    }
}
