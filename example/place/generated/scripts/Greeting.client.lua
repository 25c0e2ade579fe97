-- Greets the local player on the title label.
local title = script.Parent:WaitForChild("Title")
title.Text = "Hello, " .. game.Players.LocalPlayer.Name
print("Greeting shown: " .. title.Text)
