/*
 * Stores, lists, reads and deletes string secrets in the Windows PasswordVault, where each entry
 * is addressed by a resource and a user name. Each method makes a single call or short sequence of
 * calls on one vault instance that the class keeps for its lifetime.
 */
using System.Collections.Generic;
using System.Linq;
using Localization2;
using Windows.Security.Credentials;

namespace BluetoothPlugins;

internal sealed class CredentialStore : IDeviceCommands {
    private readonly PasswordVault vault = new PasswordVault();

    public IReadOnlyList<string> ListNames(string resource) {
        return vault.FindAllByResource(resource).Select((PasswordCredential credential) => credential.UserName).ToArray();
    }

    public string ReadValue(string resource, string userName) {
        PasswordCredential passwordCredential = vault.Retrieve(resource, userName);
        // The password is read only after RetrievePassword has filled it in on the credential.
        passwordCredential.RetrievePassword();
        return passwordCredential.Password;
    }

    public void WriteValue(string resource, string userName, string password) {
        vault.Add(new PasswordCredential(resource, userName, password));
    }

    public void DeleteValue(string resource, string userName) {
        // Remove takes a credential object, so the entry is first looked up by resource and user
        // name.
        vault.Remove(vault.Retrieve(resource, userName));
    }
}
