-- Counts the rounds of the place and announces each one.
local rounds = 0
print("GameService started in " .. script:GetFullName())
while true do
	wait(1)
	rounds = rounds + 1
	print("Round " .. rounds)
end
