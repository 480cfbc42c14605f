// Test helper shared by all parts' tests: the machine's ids that the firmware stand-in reports. The mailbox
// cipher is seeded from them once per process, at the first MainMailBox, so every test that can reach the
// mailbox sets the same ones first.
using System;

public static class TestMachine
{
    public static void SetIds()
    {
        Environment.SetEnvironmentVariable("STUB_SERVICE_TAG", "TAG1234");
        Environment.SetEnvironmentVariable("STUB_BOARD_PPID", "PPID-0001");
        Environment.SetEnvironmentVariable("STUB_PLATFORM_ID", "0A1B");
    }
}
