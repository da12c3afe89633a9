/*
 * Reads and writes the single preferences record through the repository for any authorized caller.
 * UpdateAsync saves the given object and returns it unchanged. GetAsync creates and stores a
 * default record when none exists yet.
 */
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Serialization;
using Pritador.Fusion.Service.Persistence;
using Orleans;

namespace Pritador.Fusion.Service.Grains;

public class PreferencesStoreGrain : Grain, IPreferencesStoreGrain
{
	private readonly IPreferencesRepository _preferencesRepository;

	public PreferencesStoreGrain(IPreferencesRepository preferencesRepository)
	{
		_preferencesRepository = preferencesRepository;
	}

	[Authorize]
	public async Task<Preferences> UpdateAsync(Preferences preferences, CancellationToken cancellationToken = default)
	{
		await _preferencesRepository.UpdateAsync(preferences, cancellationToken);
		return preferences;
	}

	[Authorize]
	public async Task<Preferences> GetAsync(CancellationToken cancellationToken = default)
	{
		var preferences = await _preferencesRepository.GetAsync(cancellationToken);
		// A missing record is saved as a default on first read, so later reads return the stored
		// object.
		if (preferences == null)
		{
			preferences = new Preferences();
			await _preferencesRepository.UpdateAsync(preferences, cancellationToken);
		}
		return preferences;
	}
}
