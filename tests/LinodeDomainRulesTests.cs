/*
 * Pins the Domain rules the jobs lean on, one fact per Domain type, each a case per path. Accepted
 * inputs sit beside the nearest refused ones, so a change that loosens or tightens a rule fails
 * here. Where a rule caps, scales or picks a value, the expected numbers show the arithmetic.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Linode.Tests;

/// <summary>The rules in <c>Domain</c> that the jobs rest on, a case per path.</summary>
public class LinodeDomainRulesTests
{
    [Fact]
    public void Paging_cursors_are_canonical_page_numbers_within_the_bound()
    {
        // Cursors must be page numbers in plain form: a leading zero and a sign are refused, and
        // 201 lies past the bound while 2 lies within it. A null cursor is refused as a cursor yet
        // reads as page 1. NextCursor gives the following page until the current page is the last,
        // then null.
        Assert.True(LinodePaging.IsValidCursor("2"));
        Assert.False(LinodePaging.IsValidCursor(null));
        Assert.False(LinodePaging.IsValidCursor("007"));
        Assert.False(LinodePaging.IsValidCursor("201"));
        Assert.False(LinodePaging.IsValidCursor("+3"));
        Assert.True(LinodePaging.TryReadPage(null, out var first));
        Assert.Equal(1, first);
        Assert.Equal("3", LinodePaging.NextCursor(2, 3));
        Assert.Null(LinodePaging.NextCursor(3, 3));
    }

    [Fact]
    public void References_are_positive_ids_in_canonical_form()
    {
        // Only the plain decimal form of a positive id passes: "1001" gives 1001, while a leading
        // zero, zero and a negative are refused.
        Assert.True(LinodeReferences.TryParse("1001", out var id));
        Assert.Equal(1001, id);
        Assert.False(LinodeReferences.TryParse("01001", out _));
        Assert.False(LinodeReferences.TryParse("0", out _));
        Assert.False(LinodeReferences.TryParse("-5", out _));
    }

    [Fact]
    public void Names_start_with_a_letter_end_alphanumeric_and_never_double_a_separator()
    {
        // "ab" is refused for its length, "1web" for its first character, "web-" for its last, "we
        // b" for the space and "web-.01" for two separators in a row.
        Assert.True(LinodeNames.IsValid("web-01.shop_a"));
        Assert.False(LinodeNames.IsValid("ab"));
        Assert.False(LinodeNames.IsValid("1web"));
        Assert.False(LinodeNames.IsValid("web-"));
        Assert.False(LinodeNames.IsValid("we b"));
        Assert.False(LinodeNames.IsValid("web-.01"));
        Assert.False(LinodeNames.IsValid(null));
    }

    [Fact]
    public void Regions_are_lowercase_words_with_hyphens_starting_with_a_letter()
    {
        // Only the lowercase hyphenated form passes; a single letter, a leading digit, an
        // underscore and null are refused.
        Assert.True(LinodeRegions.IsValid("us-east"));
        Assert.False(LinodeRegions.IsValid("u"));
        Assert.False(LinodeRegions.IsValid("1us"));
        Assert.False(LinodeRegions.IsValid("us_east"));
        Assert.False(LinodeRegions.IsValid(null));
    }

    [Fact]
    public void Ssh_keys_are_one_line_of_a_known_key_type()
    {
        // A known type in lower case with its key passes. A capitalised type, two keys on separate
        // lines, a line longer than MaxKeyLength and blank text are refused.
        Assert.True(LinodeSshKeys.IsValid("ssh-ed25519 AAAAC3Nza user@host"));
        Assert.False(LinodeSshKeys.IsValid("SSH-rsa AAAAB3"));
        Assert.False(LinodeSshKeys.IsValid("ssh-rsa AAAAB3\nssh-rsa AAAAB4"));
        Assert.False(LinodeSshKeys.IsValid("ssh-rsa " + new string('A', LinodeSshKeys.MaxKeyLength)));
        Assert.False(LinodeSshKeys.IsValid("   "));
    }

    [Fact]
    public void Addresses_take_the_first_public_ipv4_and_a_bare_ipv6()
    {
        Assert.Equal("172.32.0.1", LinodeAddresses.Ipv4From(["10.0.0.1", "172.16.5.5", "192.168.1.1", "10.1", "172.32.0.1", "8.8.8.8"]));
        Assert.Null(LinodeAddresses.Ipv4From(["192.168.0.1", "0.0.0.0", "not an address"]));
        Assert.Null(LinodeAddresses.Ipv4From(null));
        // The prefix length is dropped; ::/0 and an IPv4 address give null.
        Assert.Equal("2001:db8::1", LinodeAddresses.Ipv6From("2001:db8::1/64"));
        Assert.Null(LinodeAddresses.Ipv6From("::/0"));
        Assert.Null(LinodeAddresses.Ipv6From("203.0.113.9"));
        Assert.Null(LinodeAddresses.Ipv6From(null));
    }

    [Fact]
    public void Product_options_take_defaults_for_absent_values_and_refuse_unknown_words()
    {
        // Absent options and blank values take the defaults. Only exact lower-case words are read,
        // so "Enabled" or "yes" refuses the whole set with null rather than falling back to a
        // default.
        Assert.Equal(LinodeInstanceOptions.Default, LinodeProductOptions.Parse(null));
        Assert.Equal(LinodeInstanceOptions.Default, LinodeProductOptions.Parse(new Dictionary<string, string> { ["backups"] = " " }));
        Assert.Equal(new LinodeInstanceOptions(true, false),
            LinodeProductOptions.Parse(new Dictionary<string, string> { ["backups"] = "enabled", ["booted"] = "false" }));
        Assert.Null(LinodeProductOptions.Parse(new Dictionary<string, string> { ["backups"] = "Enabled" }));
        Assert.Null(LinodeProductOptions.Parse(new Dictionary<string, string> { ["booted"] = "yes" }));
    }

    [Fact]
    public void Sizes_scale_to_bytes_and_refuse_what_does_not_fit()
    {
        // 3 MB is 3 << 20 bytes. 8,589,934,591 is 2^33 − 1, and shifted by 30 it stays below
        // long.MaxValue. One more gives 2^63, which does not fit, so null; a negative size is null
        // too.
        Assert.Equal(3L << 20, LinodeSizes.FromMegabytes(3));
        Assert.Equal(8_589_934_591L << 30, LinodeSizes.FromGigabytes(8_589_934_591));
        Assert.Null(LinodeSizes.FromGigabytes(8_589_934_592));
        Assert.Null(LinodeSizes.FromMegabytes(-1));
    }

    [Fact]
    public void Cpu_percent_shares_the_sample_over_the_vcpus_and_caps_it()
    {
        // The sample is shared over the vCPUs: 150 over 2 is 75, and 500 over 4 is 125, capped at
        // 100. No vCPUs, NaN, a negative or a missing sample give null.
        Assert.Equal(75, new LinodeMetrics(150, null).CpuPercent(2));
        Assert.Equal(100, new LinodeMetrics(500, null).CpuPercent(4));
        Assert.Null(new LinodeMetrics(50, null).CpuPercent(0));
        Assert.Null(new LinodeMetrics(double.NaN, null).CpuPercent(1));
        Assert.Null(new LinodeMetrics(-1, null).CpuPercent(1));
        Assert.Null(new LinodeMetrics(null, null).CpuPercent(1));
    }

    [Fact]
    public void Power_state_puts_the_panel_mark_first_and_leaves_moving_states_unmanaged()
    {
        // Builds an instance that differs only in status, then asks for its power state with or
        // without the panel's suspension mark.
        static VirtualServerPowerState? When(LinodeInstanceStatus status, bool suspended = false) =>
            new LinodeInstance(1, "a", status, "p", "r", [], null, null, null, null, null, null).PowerStateWhen(suspended);

        // The mark wins over a running status, and billing suspension is Suspended without it.
        // Booting is NotManageable, but ShuttingDown gives null. So does "Running" in capitals,
        // which therefore does not parse to Running. The default status value throws.
        Assert.Equal(VirtualServerPowerState.Suspended, When(LinodeInstanceStatus.Running, suspended: true));
        Assert.Equal(VirtualServerPowerState.Running, When(LinodeInstanceStatus.Running));
        Assert.Equal(VirtualServerPowerState.Stopped, When(LinodeInstanceStatus.Offline));
        Assert.Equal(VirtualServerPowerState.Suspended, When(LinodeInstanceStatus.BillingSuspension));
        Assert.Equal(VirtualServerPowerState.NotManageable, When(LinodeInstanceStatus.Booting));
        Assert.Null(When(LinodeInstanceStatus.ShuttingDown));
        Assert.Null(When(LinodeInstanceStatuses.Parse("Running")));
        Assert.Throws<InvalidOperationException>(() => When(default));
    }
}
