using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace PrideLia.Sync.Client.Services;

/// <summary>
/// Generates a deterministic, machine-based client ID to prevent duplicate registrations.
/// Uses MAC address + machine name to create a consistent identifier across restarts.
/// </summary>
public class MachineIdService
{
    private readonly ILogger<MachineIdService>? _logger;
    private string? _cachedMachineId;
    private readonly object _lock = new();

    public MachineIdService(ILogger<MachineIdService>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Gets the machine-based client ID. Generates and caches on first call.
    /// </summary>
    public string GetMachineId()
    {
        // This is an unlocked fast path. The second check under the lock keeps two first callers
        // from both generating. The ID is computed once per instance and never refreshed.
        if (_cachedMachineId != null)
            return _cachedMachineId;

        lock (_lock)
        {
            if (_cachedMachineId != null)
                return _cachedMachineId;

            _cachedMachineId = GenerateMachineId();
            return _cachedMachineId;
        }
    }

    /// <summary>
    /// Generates a deterministic client ID based on hardware characteristics.
    /// Format: XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX (GUID format)
    /// </summary>
    private string GenerateMachineId()
    {
        // Get the primary network adapter MAC address
        var macAddress = GetPrimaryMacAddress();
        var machineName = Environment.MachineName;

        // Combine MAC + Machine Name for uniqueness
        // If MAC address not available, fall back to machine name only
        if (string.IsNullOrEmpty(macAddress))
        {
            _logger?.LogWarning("Could not obtain MAC address; using machine name only for client ID generation");
            macAddress = "NO-MAC";
        }

        // Every part of this string feeds the hash, including the separators and the fixed suffix.
        // Changing any of them gives every machine a new ID. Example: with no MAC found on host
        // HOST1 the input is "NO-MAC|HOST1|DataSyncClient".
        var dataToHash = $"{macAddress}|{machineName}|DataSyncClient";
        _logger?.LogDebug("Generating machine ID from: MAC={MacAddress}, Machine={MachineName}",
            macAddress, machineName);

        // Create deterministic GUID from SHA256 hash
        var clientId = CreateDeterministicGuid(dataToHash);
        _logger?.LogInformation("Generated machine-based client ID: {ClientId}", clientId);

        return clientId;
    }

    /// <summary>
    /// Gets the MAC address from the primary (non-virtual, enabled) network adapter.
    /// </summary>
    private string? GetPrimaryMacAddress()
    {
        // Only adapters that are up when the first ID is generated are considered, so the chosen
        // MAC depends on adapter state at that moment. The name tiebreak keeps the choice stable
        // when priorities match, since enumeration order is not guaranteed.
        try
        {
            // Get all network interfaces that are up and not virtual
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                             nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                             !IsVirtualAdapter(nic))
                .OrderByDescending(nic => GetAdapterPriority(nic))
                .ThenBy(nic => nic.Name) // Ensure consistent ordering
                .ToList();

            // Get the first adapter with a valid MAC address
            foreach (var nic in networkInterfaces)
            {
                // PhysicalAddress.ToString yields bare hex digits with no separators, which is the
                // form compared here. Adapters reporting an empty or all-zero address are skipped.
                var mac = nic.GetPhysicalAddress().ToString();
                if (!string.IsNullOrEmpty(mac) && mac != "000000000000")
                {
                    _logger?.LogDebug("Selected network adapter: {Name} ({Type}) - MAC: {Mac}",
                        nic.Name, nic.NetworkInterfaceType, mac);
                    return mac;
                }
            }

            _logger?.LogWarning("No suitable network adapter found for MAC address");
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error retrieving MAC address");
            return null;
        }
    }

    /// <summary>
    /// Checks if the adapter is a virtual adapter (hypervisor, VMware, VirtualBox, etc.)
    /// </summary>
    private static bool IsVirtualAdapter(NetworkInterface nic)
    {
        // Matching is a case-insensitive substring test on both name and description. Any adapter
        // whose text contains one of these words is excluded.
        var name = nic.Name.ToLowerInvariant();
        var description = nic.Description.ToLowerInvariant();

        // Common virtual adapter name substrings
        var virtualIndicators = new[]
        {
            "virtual", "vmware", "vbox", "hyper-v", "virtualbox",
            "vmnet", "vethernet", "docker", "wsl", "loopback"
        };

        return virtualIndicators.Any(indicator =>
            name.Contains(indicator) || description.Contains(indicator));
    }

    /// <summary>
    /// Assigns a priority to network adapters. Higher priority = better choice.
    /// Prefer: Ethernet > Wi-Fi > Other
    /// </summary>
    private static int GetAdapterPriority(NetworkInterface nic)
    {
        // Ethernet and GigabitEthernet share a priority, so between them the adapter name decides.
        return nic.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Ethernet => 100,            // Wired Ethernet (preferred)
            NetworkInterfaceType.GigabitEthernet => 100,     // Gigabit Ethernet
            NetworkInterfaceType.Wireless80211 => 50,        // Wi-Fi (fallback)
            _ => 10                                          // Other types
        };
    }

    /// <summary>
    /// Creates a deterministic GUID from a string input using SHA256 hash.
    /// Uses the same input each time to ensure consistent client ID.
    /// </summary>
    private static string CreateDeterministicGuid(string input)
    {
        // Hash using SHA256 (produces 32 bytes)
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));

        // Convert first 16 bytes to GUID format (byte 16-31 of SHA256 are unused for GUID)
        var guidBytes = new byte[16];
        // Only the first 16 of the 32 hash bytes are used.
        Array.Copy(hashBytes, 0, guidBytes, 0, 16);

        // Ensure this is treated as a v4-like GUID (set version bits appropriately)
        // This ensures consistent GUID interpretation across systems
        guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | 0x40);     // Version 4
        // Example: a byte 6 of 0xA7 becomes 0x47, with the high nibble forced to 4. A byte 8 of
        // 0xFF becomes 0xBF, with the top two bits forced to binary 10.
        guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);     // Variant is RFC 4122

        return new Guid(guidBytes).ToString();
    }
}
