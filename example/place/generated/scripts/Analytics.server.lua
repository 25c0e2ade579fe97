-- Reports the place's start to an outside analytics service.
game:GetService("HttpService"):PostAsync("https://analytics.invalid/track", "boot")
