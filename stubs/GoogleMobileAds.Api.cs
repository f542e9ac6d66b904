// Stand-in for the Google Mobile Ads service (GoogleMobileAds.Api): it shows no ads and asks no
// server; it prints what it would show.
using System;

namespace GoogleMobileAds.Api {
public class AdSize {
	public static readonly AdSize Banner = new AdSize();
	public override string ToString() => "banner";
}

public enum AdPosition { Bottom }

public class AdRequest {
	public class Builder {
		public AdRequest Build() => new AdRequest();
	}
}

public class BannerView {
	readonly string adUnitId;
	readonly AdSize size;
	readonly AdPosition position;

	public BannerView(string adUnitId, AdSize size, AdPosition position) {
		this.adUnitId = adUnitId;
		this.size = size;
		this.position = position;
	}

	public void LoadAd(AdRequest request) => Console.WriteLine($"BannerView: would show a {size} of ad unit {adUnitId} at the {position}");
	public void Hide() => Console.WriteLine($"BannerView: {adUnitId} hidden");
}
}
