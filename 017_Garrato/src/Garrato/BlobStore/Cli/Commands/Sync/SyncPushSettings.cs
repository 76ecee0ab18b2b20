/*
 * Settings for sync push, reusing SyncSettings unchanged with no added options.
 */
using Garrato.BlobStore.Cli.Settings;

namespace Garrato.BlobStore.Cli.Commands.Sync;

public class SyncPushSettings : SyncSettings;
